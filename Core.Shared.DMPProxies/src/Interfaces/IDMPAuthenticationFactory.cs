/*
 * Creates an authentication session from an AuthConfig and hands it a log sink for its messages.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.Utilities.Interfaces.Logging;
    using Core.Shared.Utilities.Interfaces.Services;

    public interface IDMPAuthenticationFactory
    {
        IDMPAuthentication CreateAuthentication(AuthConfig authConfig, ILogMessage log);
    }
}
