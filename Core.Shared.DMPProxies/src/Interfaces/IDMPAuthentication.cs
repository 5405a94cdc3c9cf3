/*
 * Contract for a login session against the entity service: login with user name and password,
 * token refresh, logout, and the current access token and authenticated state, with notifications
 * raised through Events.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IDMPAuthentication
    {
        /// <summary>
        /// Health check.
        /// </summary>
        Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default);

        IDMPAuthenticationEvents Events { get; }

        bool IsAuthenticated { get; }

        string AccessToken { get; }

        Task<bool> LoginAsync(string userName, string password);

        Task LogoutAsync();

        Task<bool> RefreshAsync();
    }
}
