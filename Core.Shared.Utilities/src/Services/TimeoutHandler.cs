/*
 * Applies a per-request timeout in the HTTP handler pipeline and reports expiry as
 * TimeoutException instead of a plain cancellation. The timeout comes from request.GetTimeout(),
 * falling back to DefaultTimeout of 100 seconds. It is enforced by a token source linked to the
 * caller's token.
 */
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Formatters;
using Core.Shared.Utilities.Resources;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Services
{
    public sealed class TimeoutHandler : DelegatingHandler
    {
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using (CancellationTokenSource cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    return await base.SendAsync(request, cts?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {

                    // The cancellation is blamed on the timer only when the caller's own token is
                    // not cancelled; a cancellation by the caller propagates unchanged.
                    throw new TimeoutException(Messages.ResponseTimeout.FormatInvariant(TimeSpanFormatter.Format(request.GetTimeout() ?? DefaultTimeout)));
                }
                catch (HttpRequestException ex) when (ex.InnerException is TaskCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException(Messages.ResponseTimeout.FormatInvariant(TimeSpanFormatter.Format(request.GetTimeout() ?? DefaultTimeout)));
                }
            }
        }

        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var timeout = request.GetTimeout() ?? DefaultTimeout;
            // An infinite timeout needs no timer: returning null makes SendAsync use the caller's
            // token directly, and using tolerates the null.
            if (timeout == Timeout.InfiniteTimeSpan)
                return null;

            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            return cts;
        }

    }
}
