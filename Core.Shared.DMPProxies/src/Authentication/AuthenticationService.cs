/*
 * Signs a user in at the DMP authorization server through an OAuth client and keeps the tokens in
 * a replaceable token manager, which starts as the unauthorized one. Each successful login,
 * refresh or override goes through Accept. Accept swaps in the new tokens, raises the success
 * event and starts a background loop that renews the access token after half its lifetime. Login,
 * refresh and logout stop the running loop before they talk to the server, so a new loop does not
 * run beside an old one. The loop and the public calls share TokenManager and ConsecutiveFailures,
 * and loop status changes are reported with the current failure count.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.DMPProxies.Authentication.ExtensionMethods;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Interfaces.Services;
using Core.Shared.Utilities.Logging;
using Core.Shared.Utilities.Services;

namespace Core.Shared.DMPProxies
{
    /// <summary>
    /// Logs in at the DMP authorization service with the OAuth password grant and keeps the access
    /// token fresh with the refresh grant in a background loop until logout or dispose.
    /// </summary>
    public sealed class AuthenticationService : DisposableObjectBase, IDMPAuthentication, IDMPAuthenticationAdvanced, IDMPAuthenticationEvents
    {
        /// <summary>
        /// Key of the single entry that GetVersionsAsync reports.
        /// </summary>
        public const string DMPAuthorizationService = "DMPAuthorizationService";

        public event Action<string> GetAccessTokenSucceed;

        public event Action<string> GetAccessTokenFailed;

        /// <summary>
        /// Carries Started, Stopped or Running with the failure count at that moment; the loop
        /// raises Running after each attempt.
        /// </summary>
        public event Action<(RefreshLoopStatus status, int consecutiveFailures)> TokenRefreshLoopStatusChanged;

        private ILogMessage Log { get; }

        private IOAuthClient OAuthClient { get; }

        /// <summary>
        /// Replaced as a whole on success or logout; AccessToken, RefreshToken and IsAuthenticated
        /// read whichever manager is current.
        /// </summary>
        private ITokenManager TokenManager { get; set; } = UnAuthorizedTokenManager.Instance;

        /// <summary>
        /// Null while no refresh loop runs; the loop keeps its own copy of the token, so clearing
        /// this does not detach the loop from cancellation.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Refresh attempts that failed in a row, counting both failed results and thrown
        /// exceptions; only a successful loop refresh resets it, and Accept does not.
        /// </summary>
        private int ConsecutiveFailures { get; set; }

        public AuthenticationService(AuthConfig authConfig, ILogMessage log)
        {
            Log = log ?? new NoLogMessage();
            // The HTTP client is pushed on the dispose stack so it goes away with the service.
            var httpClient = DisposeStack.Push(new HttpClient());
            OAuthClient = new OAuthClient(httpClient, authConfig ?? throw new ArgumentNullException(nameof(authConfig)));
            // Disposal also stops a running refresh loop.
            DisposeStack.Push(new DisposableAction(CancelBackgroundRefresh));
        }

        public IDMPAuthenticationEvents Events => this;

        public bool IsAuthenticated => TokenManager.HasAccessToken();

        public string AccessToken => TokenManager.AccessToken?.Value ?? string.Empty;

        public string RefreshToken => TokenManager.RefreshToken?.Value ?? string.Empty;

        /// <summary>
        /// Reports no real version: the timeout is ignored and the value is the shared Unknown
        /// constant.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default) =>
            Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>
            {
                {DMPAuthorizationService, Utilities.Constants.Unknown}
            });

        public async Task<bool> LoginAsync(string userName, string password)
        {
            // The old loop stops first; if the login then fails, the previous tokens stay but are
            // no longer refreshed.
            CancelBackgroundRefresh();

            var result = await OAuthClient.GetAccessTokenAsync(userName, password);
            return Accept(result);
        }

        public async Task LogoutAsync()
        {
            CancelBackgroundRefresh();
            // Reset before the revoke is awaited, so IsAuthenticated is false at once, even if the
            // revoke is slow or throws.
            TokenManager = UnAuthorizedTokenManager.Instance;
            await OAuthClient.Revoke();
        }

        public async Task<bool> RefreshAsync()
        {
            // Without an access token there is nothing to renew, and the server is not called.
            if (!IsAuthenticated)
            {
                return false;
            }

            CancelBackgroundRefresh();

            var result = await OAuthClient.RefreshAccessTokenAsync(RefreshToken);
            return Accept(result);
        }

        public async Task<Result> OverrideAuthenticatedUserAsync(string refreshToken)
        {
            if (IsAuthenticated)
            {
                // An existing session is logged out and revoked first, which also stops its loop.
                await LogoutAsync();
            }

            var result = await OAuthClient.RefreshAccessTokenAsync(refreshToken);
            // A failure keeps the client's error text and retry flag.
            return Accept(result) ? Result.Ok() : Result.Fail(result.Error, result.CanBeRetried);
        }

        /// <summary>
        /// Takes over a new token and starts the refresh loop, or reports why no token came.
        /// </summary>
        private bool Accept(Result<ITokenManager> result)
        {
            // A successful response without an access token also counts as a failure.
            if (result.IsFailure || !result.Value.HasAccessToken())
            {
                Log.Warning($"DMP authorization failed: {result.Error}");
                GetAccessTokenFailed?.Invoke(result.Error ?? string.Empty);
                return false;
            }

            TokenManager = result.Value;
            Log.Information("DMP access token received.");
            GetAccessTokenSucceed?.Invoke(AccessToken);
            // Example: expires_in 300 gives a first refresh after 150 seconds; expires_in 0 or 1
            // gives 1 second.
            ScheduleBackgroundRefresh(TokenManager.GetRefreshDelay());
            return true;
        }

        private void ScheduleBackgroundRefresh(TimeSpan delay)
        {
            // Callers stop the previous loop before this replaces the source.
            CancellationTokenSource = new CancellationTokenSource();
            // Captured locally so this loop still sees its own cancellation after the property is
            // cleared or replaced.
            var cancellationToken = CancellationTokenSource.Token;
            TokenRefreshLoopStatusChanged?.Invoke((RefreshLoopStatus.Started, ConsecutiveFailures));
            Task.Run(async () =>
                     {
                         while (!cancellationToken.IsCancellationRequested)
                         {
                             try
                             {
                                 // A cancellation during the wait throws and ends the loop through
                                 // the catch below.
                                 await Task.Delay(delay, cancellationToken);
                                 // The refresh takes no cancellation token, so it can complete
                                 // after a logout.
                                 var result = await OAuthClient.RefreshAccessTokenAsync(RefreshToken);
                                 // For that reason a result that arrives after cancellation is
                                 // dropped instead of overwriting the state that logout or a new
                                 // login set.
                                 if (cancellationToken.IsCancellationRequested)
                                 {
                                     return;
                                 }

                                 if (result.IsSuccess && result.Value.HasAccessToken())
                                 {
                                     ConsecutiveFailures = 0;
                                     TokenManager = result.Value;
                                     // The next wait follows the new token's lifetime; after a
                                     // failure the old delay is reused, so retries come at the
                                     // same pace.
                                     delay = TokenManager.GetRefreshDelay();
                                     GetAccessTokenSucceed?.Invoke(AccessToken);
                                 }
                                 else
                                 {
                                     // TokenManager is left unchanged, so the next attempt sends
                                     // the same refresh token.
                                     ConsecutiveFailures++;
                                     GetAccessTokenFailed?.Invoke(result.Error ?? string.Empty);
                                 }

                                 TokenRefreshLoopStatusChanged?.Invoke((RefreshLoopStatus.Running, ConsecutiveFailures));
                             }
                             catch (OperationCanceledException)
                             {
                                 return;
                             }
                             catch (Exception ex)
                             {
                                 // Unexpected exceptions are counted like failed results, and the
                                 // loop goes on.
                                 ConsecutiveFailures++;
                                 Log.Warning($"DMP token refresh failed: {ex.Message}");
                                 TokenRefreshLoopStatusChanged?.Invoke((RefreshLoopStatus.Running, ConsecutiveFailures));
                             }
                         }
                     }, cancellationToken);
        }

        private void CancelBackgroundRefresh()
        {
            // Does nothing when no loop runs, so callers can call it before each new request.
            if (CancellationTokenSource == null)
            {
                return;
            }

            CancellationTokenSource.Cancel();
            // Disposed and cleared so a second call does nothing and Stopped is raised once per
            // loop.
            CancellationTokenSource.Dispose();
            CancellationTokenSource = null;
            TokenRefreshLoopStatusChanged?.Invoke((RefreshLoopStatus.Stopped, ConsecutiveFailures));
        }
    }
}
