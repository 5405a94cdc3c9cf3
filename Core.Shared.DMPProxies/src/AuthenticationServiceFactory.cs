/*
 * Creates DMP authentication objects. Each call builds a new AuthenticationService from the given
 * configuration and log, and nothing is cached between calls.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Interfaces.Services;

namespace Core.Shared.DMPProxies
{
    public sealed class AuthenticationServiceFactory : IDMPAuthenticationFactory
    {
        public IDMPAuthentication CreateAuthentication(AuthConfig authConfig, ILogMessage log)
        {
            return new AuthenticationService(authConfig, log);
        }
    }
}
