using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces;

namespace Core.Shared.DMPProxies.Simulation
{
    /// <summary>
    /// Simulated DMP Authentication service provider
    /// </summary>
    public sealed class SimulatedDMPAuthentication : DisposableObjectBase, IDMPAuthentication, IDMPAuthenticationAdvanced, IDMPAuthenticationEvents
    {
        #region IDMPAuthenticationEvents

        /// <summary>
        /// Occurs when GetAccessToken succeed. CallBack includes Access Token.
        /// </summary>
        public event Action<string> GetAccessTokenSucceed;

        /// <summary>
        /// Occurs when GetAccessToken failed. CallBack includes error reason.
        /// </summary>
        public event Action<string> GetAccessTokenFailed;

        /// <summary>
        /// OCcurs when the Refresh Loop status has changed.
        /// </summary>
        public event Action<(RefreshLoopStatus status, int consecutiveFailures)> TokenRefreshLoopStatusChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Replaced on every schedule and set back to null on cancel, so a non-null value means a
        /// refresh timer may be pending.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Gets the event handlers.
        /// </summary>
        /// <value>
        /// The events.
        /// </value>
        public IDMPAuthenticationEvents Events => this;

        /// <summary>
        /// Gets the time to live, after which authentication is renewed.
        /// </summary>
        /// <value>
        /// The expiration time.
        /// </value>
        private TimeSpan ExpirationTime { get; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Gets a value indicating whether this instance is authenticated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is authenticated; otherwise, <c>false</c>.
        /// </value>
        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// Gets the access token.
        /// </summary>
        /// <value>
        /// The access token.
        /// </value>
        public string AccessToken { get; private set; }

        /// <summary>
        /// Gets the refresh token.
        /// </summary>
        /// <value>
        /// The refresh token.
        /// </value>
        public string RefreshToken { get; private set; }

        #endregion

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="SimulatedDMPAuthentication"/> class.
        /// </summary>
        public SimulatedDMPAuthentication()
        {
            // Registered for disposal so a pending background refresh is cancelled when the
            // instance is disposed and cannot fire afterwards.
            DisposeStack.Push(new DisposableAction(CancelBackgroundRefresh));
        }
        #endregion

        #region IDMPAuthentication
        /// <summary>
        /// Gets the DMP component versions Asynchronously.
        /// </summary>
        /// <param name="timeout">The time to wait before timing out a TimeSpan.</param>
        /// <returns>Returns a Dictionary including DMP component name and its version.</returns>
        public Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default)
            => Task.FromResult((IReadOnlyDictionary<string, string>) new Dictionary<string, string>());

        /// <summary>
        /// Login asynchronous.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <returns>Task{System.Boolean}.</returns>
        public Task<bool> LoginAsync(string userName, string password)
        {
            // Any refresh timer from an earlier login is cancelled first, so two loops never run
            // at once.
            CancelBackgroundRefresh();

            this.AccessToken = Guid.NewGuid().ToString();
            this.RefreshToken = Guid.NewGuid().ToString();
            this.IsAuthenticated = true;

            if (this.IsAuthenticated)
            {
                GetAccessTokenSucceed?.Invoke(AccessToken);
            }

            // Starts the renewal loop: after ExpirationTime, which is 10 seconds, a new access
            // token is issued and the timer is set again.
            ScheduleBackgroundRefresh(ExpirationTime);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Logout asynchronous.
        /// </summary>
        /// <returns>Task.</returns>
        public Task LogoutAsync()
        {
            // The timer is stopped before the tokens are cleared, so no background refresh can
            // issue a new token after logout.
            CancelBackgroundRefresh();

            this.AccessToken = string.Empty;
            this.RefreshToken = string.Empty;
            this.IsAuthenticated = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the authentication asynchronously.
        /// </summary>
        /// <returns>Task.</returns>
        public Task<bool> RefreshAsync()
        {
            // Refreshing while signed out does nothing and still reports success.
            if (!IsAuthenticated)
            {
                return Task.FromResult(true);
            }

            // The pending timer is dropped because InternalRefresh schedules its own, which keeps
            // exactly one loop running.
            CancelBackgroundRefresh();

            InternalRefresh();

            return Task.FromResult(this.IsAuthenticated);
        }
        #endregion

        #region IDMPAuthenticationAdvanced

        /// <summary>
        /// Overrides the authenticated user.
        /// </summary>
        /// <param name="refreshToken">The refresh token.</param>
        /// <returns>Task{Result}.</returns>
        public async Task<Result> OverrideAuthenticatedUserAsync(string refreshToken)
        {
            // Logging out first cancels the current refresh loop before the new refresh token is
            // adopted.
            if (IsAuthenticated)
            {
                await LogoutAsync();
            }

            RefreshToken = refreshToken;
            AccessToken = Guid.NewGuid().ToString();
            IsAuthenticated = true;

            // Unlike LoginAsync, no GetAccessTokenSucceed event is raised here; listeners first
            // hear of the token after the first renewal.
            ScheduleBackgroundRefresh(ExpirationTime);

            return Result.Ok();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Issues a new access token, keeps the refresh token, and schedules the next renewal, so
        /// the loop renews itself every ExpirationTime until cancelled.
        /// </summary>
        private void InternalRefresh()
        {
            this.AccessToken = Guid.NewGuid().ToString();
            this.IsAuthenticated = true;

            if (this.IsAuthenticated)
            {
                ScheduleBackgroundRefresh(ExpirationTime);

                GetAccessTokenSucceed?.Invoke(AccessToken);
            }
            else
            {
                GetAccessTokenFailed?.Invoke(string.Empty);
            }
        }

        /// <summary>
        /// Each call overwrites CancellationTokenSource, so callers cancel the previous source
        /// first; otherwise the old timer could no longer be stopped.
        /// </summary>
        private void ScheduleBackgroundRefresh(TimeSpan expirationTime)
        {
            CancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = CancellationTokenSource.Token;
            Task.Run(() =>
                     {
                         try
                         {
                             // Cancelling the token makes the delay throw, which skips the
                             // refresh; the catch below absorbs that exception.
                             Task.Delay(expirationTime, cancellationToken).GetAwaiter().GetResult();

                             InternalRefresh();
                         }
                         catch (Exception)
                         {
                             //Send message onwards, but not doing so for testing
                         }
                     }, cancellationToken);
        }

        private void CancelBackgroundRefresh()
        {
            if (CancellationTokenSource == null)
            {
                return;
            }

            // Stopped is raised only when a loop was actually pending, because the null check
            // above returns early otherwise.
            TokenRefreshLoopStatusChanged?.Invoke((RefreshLoopStatus.Stopped, 0));

            CancellationTokenSource.Cancel();
            CancellationTokenSource.Dispose();
            CancellationTokenSource = null;
        }

        #endregion
    }
}
