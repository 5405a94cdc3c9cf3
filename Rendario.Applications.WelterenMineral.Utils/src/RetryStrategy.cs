using System;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// How often to retry and how long to wait before the first retry.
    /// </summary>
    public class RetryStrategySettings
    {
        public int RetryCount { get; set; }

        public TimeSpan RetryInterval { get; set; }
    }

    /// <summary>
    /// Retries an action whose failure passes the retry test, waiting the interval times the
    /// back-off factor to the power of the attempt before each retry (70 ms, 140 ms, 280 ms... for
    /// a factor of 2). Other failures, and the failure after the last retry, are thrown.
    /// </summary>
    public class RetryStrategyExponential : IRetryStrategy
    {
        private readonly RetryStrategySettings _settings;
        private readonly double _backOffFactor;
        private readonly Func<Exception, bool> _shouldRetry;
        private readonly Action<TimeSpan> _onRetry;

        public RetryStrategyExponential(RetryStrategySettings settings, double backOffFactor, Func<Exception, bool> shouldRetry, Action<TimeSpan> onRetry = null)
        {
            _settings = settings;
            _backOffFactor = backOffFactor;
            _shouldRetry = shouldRetry;
            _onRetry = onRetry;
        }

        public T Run<T>(Func<T> action)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex) when (attempt < _settings.RetryCount && _shouldRetry(ex))
                {
                    var wait = TimeSpan.FromTicks((long)(_settings.RetryInterval.Ticks * Math.Pow(_backOffFactor, attempt)));
                    _onRetry?.Invoke(wait);
                    Thread.Sleep(wait);
                }
            }
        }
    }
}
