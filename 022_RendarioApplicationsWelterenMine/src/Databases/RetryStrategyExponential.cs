using System;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// How often an action is retried and the wait before the first retry.
    /// </summary>
    public class RetryStrategySettings
    {
        public int RetryCount { get; set; }
        public TimeSpan RetryInterval { get; set; }
    }

    /// <summary>
    /// Retries an action while its exception passes the retry test, waiting the settings' interval
    /// before the first retry and multiplying the wait by the factor after each one. The last
    /// failure is rethrown once the retries are used up.
    /// </summary>
    public class RetryStrategyExponential : IRetryStrategy
    {
        private readonly RetryStrategySettings _settings;
        private readonly double _factor;
        private readonly Func<Exception, bool> _passesRetryTest;
        private readonly Action<TimeSpan> _retrying;

        public RetryStrategyExponential(RetryStrategySettings settings, double factor, Func<Exception, bool> passesRetryTest, Action<TimeSpan> retrying = null)
        {
            _settings = settings;
            _factor = factor;
            _passesRetryTest = passesRetryTest;
            _retrying = retrying;
        }

        public T Run<T>(Func<T> action)
        {
            var wait = _settings.RetryInterval;
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return action();
                }
                catch (Exception ex) when (attempt < _settings.RetryCount && _passesRetryTest(ex))
                {
                    _retrying?.Invoke(wait);
                    Thread.Sleep(wait);
                    wait = TimeSpan.FromTicks((long)(wait.Ticks * _factor));
                }
            }
        }
    }
}
