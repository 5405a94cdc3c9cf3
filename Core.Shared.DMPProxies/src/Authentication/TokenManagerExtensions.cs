using System;
using Core.Shared.Utilities.Interfaces.Services;

namespace Core.Shared.DMPProxies.Authentication.ExtensionMethods
{
    /// <summary>
    /// Reads the token state the authentication service needs from an OAuth token manager.
    /// </summary>
    public static class TokenManagerExtensions
    {
        /// <summary>
        /// True when the manager holds a non-empty access token.
        /// </summary>
        public static bool HasAccessToken(this ITokenManager tokenManager) =>
            !string.IsNullOrEmpty(tokenManager?.AccessToken?.Value);

        /// <summary>
        /// The access token is renewed when half of its lifetime has passed, at least one second
        /// after it was issued.
        /// </summary>
        public static TimeSpan GetRefreshDelay(this ITokenManager tokenManager) =>
            TimeSpan.FromSeconds(Math.Max(1, (tokenManager?.AccessToken?.ExpireInSeconds ?? 0) / 2));
    }
}
