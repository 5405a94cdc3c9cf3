/*
 * Exposes the refresh token and takes a refresh token to replace the authenticated user, reporting
 * the outcome as a Result.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using System.Threading.Tasks;
    using Core.Shared.Utilities.Interfaces;

    public interface IDMPAuthenticationAdvanced
    {
        string RefreshToken { get; }

        Task<Result> OverrideAuthenticatedUserAsync(string refreshToken);
    }
}
