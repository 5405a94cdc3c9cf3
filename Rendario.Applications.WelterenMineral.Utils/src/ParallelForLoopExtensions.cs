using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.Utils.Disposable;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Runs loops over the thread pool, capped at one worker per processor, with each worker
    /// dropped to the lowest thread priority while it runs loop bodies.
    /// </summary>
    public static class ParallelForLoopExtensions
    {
        /// <summary>
        /// Note: This is a work around for the fact that Xunit ignores the per test timeout attribute when it runs in parallel!
        /// </summary>
        /// <param name="upperBound"></param>
        /// <param name="action"></param>
        public static void RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(int upperBound, Action<int> action)
        {
            // Covers the range 0 to upperBound - 1; an upperBound of 0 or less runs nothing.
            RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(0,upperBound,action);
        }
        
        /// <summary>
        /// The lower bound is inclusive and the upper bound exclusive. Both overloads always run in
        /// parallel, whatever the build configuration.
        /// </summary>
        public static void RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(int lowerBound, int upperBound,
            Action<int> action)
        {

            // Each worker gets one ThreadPriorityIdle when it starts and disposes it after its
            // last iteration, so the priority change lasts for the worker's whole share of the
            // loop rather than being set per item.
            Parallel.For(lowerBound,
                upperBound,
                new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                () => new ThreadPriorityIdle(ThreadPriority.Lowest),
                (i,
                    loopState,
                    tpi) =>
                {
                    // An exception here stops the loop, and Parallel.For rethrows it wrapped in an
                    // AggregateException.
                    action(i);
                    return tpi;
                },
                tp =>
                {
                    // This must run for every worker so its priority is handed back before the
                    // thread returns to the pool.
                    tp.Dispose();
                }
                );
        }

        /// <summary>
        /// As above, with at most maxDegreeOfParallelism bodies running at once.
        /// </summary>
        public static void RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(int upperBound, Action<int> action, int maxDegreeOfParallelism)
        {
            Parallel.For(0,
                upperBound,
                new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism },
                () => new ThreadPriorityIdle(ThreadPriority.Lowest),
                (i, loopState, tpi) =>
                {
                    action(i);
                    return tpi;
                },
                tp => tp.Dispose());
        }

        /// <summary>
        /// Runs the action for 0 to upperBound - 1 on the worker threads, as the loop above does.
        /// </summary>
        public static void RunForLoopInParallelUsingThreads(this int upperBound, Action<int> action)
        {
            RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(upperBound, action);
        }

        /// <summary>
        /// Runs the action for 0 to upperBound - 1 on threads of its own, named threadName and a
        /// number; threadCount 0 or less takes one per processor. The first exception is rethrown
        /// once every thread has ended.
        /// </summary>
        public static void RunForLoopInParallelUsingThreads(int upperBound, Action<int> action, string threadName, int threadCount)
        {
            var count = Math.Min(upperBound, threadCount > 0 ? threadCount : Environment.ProcessorCount);
            var next = -1;
            Exception firstError = null;
            var threads = Enumerable.Range(0, count).Select(t => new Thread(() =>
            {
                try
                {
                    for (var i = Interlocked.Increment(ref next); i < upperBound; i = Interlocked.Increment(ref next))
                    {
                        action(i);
                    }
                }
                catch (Exception ex)
                {
                    Interlocked.CompareExchange(ref firstError, ex, null);
                }
            }) { Name = threadName + t, IsBackground = true }).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            if (firstError != null)
            {
                throw new AggregateException(firstError);
            }
        }

        public static void RunForEachInParallelInReleaseModeButSequentiallyInDebugMode<T>(this IEnumerable<T> enumeration,
            Action<T> action, CancellationToken? cancellationToken = null)
        {
            // Without a token the loop cannot be cancelled. With one, cancelling makes
            // Parallel.ForEach throw OperationCanceledException.
            var parallelOptions = cancellationToken.HasValue
                ? new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount, CancellationToken = cancellationToken.Value }
                : new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
            // Uses the same per-worker priority scope as the For overload. The enumeration is read
            // once, with items handed out to workers as they become free.
            Parallel.ForEach(
                enumeration,
                parallelOptions,
                () => new ThreadPriorityIdle(ThreadPriority.Lowest),
                (item,
                    loopState,
                    tpi) =>
                {
                    action(item);
                    return tpi;
                },
                tp =>
                {
                    tp.Dispose();
                }
                );
        }

        /// <summary>
        /// Runs the loop from lowerBound (inclusive) to upperBound (exclusive) on dedicated threads
        /// rather than the thread pool (named threadName), one per processor unless maxThreads
        /// (above 0) caps them. The first exception thrown by a body stops the loop and is rethrown
        /// wrapped in an AggregateException.
        /// </summary>
        public static void RunForLoopInParallelUsingThreads(this int upperBound, Action<int> action,
            string threadName = null, int lowerBound = 0, int maxThreads = 0)
        {
            var threadCount = Math.Min(Environment.ProcessorCount, upperBound - lowerBound);
            if (maxThreads > 0)
            {
                threadCount = Math.Min(threadCount, maxThreads);
            }
            var next = lowerBound - 1;
            var errors = new List<Exception>();
            var threads = new List<Thread>();
            for (var t = 0; t < threadCount; t++)
            {
                var thread = new Thread(() =>
                {
                    int i;
                    while ((i = Interlocked.Increment(ref next)) < upperBound)
                    {
                        try
                        {
                            action(i);
                        }
                        catch (Exception e)
                        {
                            lock (errors)
                            {
                                errors.Add(e);
                            }
                            Interlocked.Exchange(ref next, upperBound);
                            return;
                        }
                    }
                }) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = threadName };
                threads.Add(thread);
                thread.Start();
            }
            threads.ForEach(t => t.Join());
            if (errors.Count > 0)
            {
                throw new AggregateException(errors);
            }
        }
    }
}
