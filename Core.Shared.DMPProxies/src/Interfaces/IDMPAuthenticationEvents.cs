/*
 * Events of an authentication session for success or failure in getting an access token, and for
 * status changes of the token refresh loop along with its count of consecutive failures.
 */
using Core.Shared.DMPProxies.Authentication.ExtensionMethods;

namespace Core.Shared.DMPProxies.Interfaces
{
    using System;

    public interface IDMPAuthenticationEvents
    {
        event Action<string> GetAccessTokenSucceed;

        event Action<string> GetAccessTokenFailed;

        event Action<(RefreshLoopStatus status, int consecutiveFailures)> TokenRefreshLoopStatusChanged;
    }
}
