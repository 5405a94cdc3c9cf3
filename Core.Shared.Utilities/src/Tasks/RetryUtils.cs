using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Tasks
{
    public static class RetryUtils
    {
        /// <summary>
        /// The function always runs at least once, even with a zero timeout. The last result is
        /// returned, so false means timed out or cancelled.
        /// </summary>
        public static bool RetryUntil<TContainer>(this TContainer container, Func<TContainer, bool> function, TimeSpan timeout, Func<bool> cancelPredicate = null)
        {
            if (cancelPredicate == null)
                cancelPredicate = () => false;

            // Normally this function would be implemented as a recursive call, but we want 
            // to avoid stack overflow situations.
            Stopwatch _retryWatch;
            _retryWatch = Stopwatch.StartNew();
            bool success;
            while (true)
            {
                success = function(container);
                // The timeout is checked only after each attempt, so the total time can exceed it
                // by one call plus the 1 ms pause.
                if (success == true || _retryWatch.Elapsed > timeout || cancelPredicate())
                    break;

                // To prevent a tight loop, sleep for 1 ms to yield the thread
                Task.Delay(1).Wait();
            }
            return success;
        }

        public static RetryDetails<TContainer, TResult> Retry<TContainer, TResult>(this TContainer container, Func<TContainer, TResult> function)
        {
            return new RetryDetails<TContainer, TResult>(container, function);
        }

    }
}
