/*
 * Fluent builder that runs a function against a container repeatedly until a success predicate
 * accepts the result or a retry predicate rejects it. The When and With methods only store
 * delegates and return this, so they can be chained in any order before Execute. Each attempt's
 * (Container, Result) pair goes to the predicates and to the optional success, retry and failure
 * actions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Tasks
{
    public class RetryDetails<TContainer, TResult>
    {
        TimeSpan RetryPreDelay { get; set; } = TimeSpan.Zero;
        CancellationToken RetryPreDelayCancellationToken { get; set; } = CancellationToken.None;

        private TContainer Container { get; }
        private Func<TContainer, TResult> Function { get; }
        private Func<(TContainer Container, TResult Result), bool> SucceededWhenFunc { get; set; }
        private Action<(TContainer Container, TResult Result)> SucceededAction { get; set; }
        private Func<(TContainer Container, TResult Result), bool> RetryWhenFunc { get; set; }
        private Action<(TContainer Container, TResult Result)> RetryAction { get; set; }
        private Action<(TContainer Container, TResult Result)> FailedAction { get; set; }

        public RetryDetails(TContainer container, Func<TContainer, TResult> function)
        {
            Container = container;
            Function = function;
        }


        public RetryDetails<TContainer, TResult> SucceededWhen(Func<(TContainer Container, TResult Result), bool> succeededWhenFunc)
        {
            SucceededWhenFunc = succeededWhenFunc;
            return this;
        }

        public RetryDetails<TContainer, TResult> WithSucceededAction(Action<(TContainer Container, TResult Result)> succeededAction)
        {
            SucceededAction = succeededAction;
            return this;
        }

        public RetryDetails<TContainer, TResult> RetryWhen(Func<(TContainer Container, TResult Result), bool> retryWhenFunc)
        {
            RetryWhenFunc = retryWhenFunc;
            return this;
        }

        public RetryDetails<TContainer, TResult> WithRetryAction(Action<(TContainer Container, TResult Result)> retryAction)
        {
            RetryAction = retryAction;
            return this;
        }

        public RetryDetails<TContainer, TResult> WithRetryPreDelay(TimeSpan delay, CancellationToken cancellationToken)
        {
            RetryPreDelay = delay;
            RetryPreDelayCancellationToken = cancellationToken;
            return this;
        }

        public RetryDetails<TContainer, TResult> WithFailedAction(Action<(TContainer Container, TResult Result)> failedAction)
        {
            FailedAction = failedAction;
            return this;
        }

        /// <summary>
        /// Throws before running anything if either predicate is missing; the actions are optional.
        /// There is no attempt limit, so a RetryWhen that always returns true loops until success
        /// or until the pre-delay is cancelled.
        /// </summary>
        public TResult Execute()
        {
            if (SucceededWhenFunc == null)
                throw new InvalidOperationException("You need to call SucceededWhen first");

            if (RetryWhenFunc == null)
                throw new InvalidOperationException("You need to call RetryWhen first");

            TResult result;
            // Success is checked first, so a result that satisfies both predicates counts as
            // success. Example: results 1, 2 and 3, with SucceededWhen r == 3 and RetryWhen true,
            // run RetryAction twice and return 3 after SucceededAction.
            for (; ; )
            {
                // Exceptions from Function or from the predicates are not caught; they end the
                // loop without running FailedAction.
                result = Function(Container);
                if (SucceededWhenFunc((Container, result)))
                {
                    SucceededAction?.Invoke((Container, result));
                    return result;
                }

                if (RetryWhenFunc((Container, result)) == false)
                    break;

                // Try again.
                RetryAction?.Invoke((Container, result));

                if (DoRetryPreDelay(RetryPreDelay, RetryPreDelayCancellationToken) == false)
                    break; // Canceled
            }

            // Reached after a rejected retry or a cancelled delay. The last result is passed to
            // FailedAction and also returned, so callers must inspect it.
            FailedAction?.Invoke((Container, result));
            return result;
        }

        private static bool DoRetryPreDelay(TimeSpan delay, CancellationToken cancellationToken)
        {
            // A zero delay skips waiting, so by default retries follow immediately.
            if (delay == TimeSpan.Zero)
                return true;

            try
            {
                // Cancellation makes Wait throw; the catch-all turns that, or any other error,
                // into false, which Execute treats as cancelled.
                Task.Delay(delay, cancellationToken).Wait(cancellationToken);
                return true;
            }
            catch
            {
                // Task.Delay throws an exception when token is canceled
                return false;
            }
        }
    }
}
