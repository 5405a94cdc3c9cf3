/*
 * Implements TimerBase with a dedicated background thread that polls every 10 ms and fires once
 * the interval has elapsed, posting the caller's action through the dispatcher at the timer's
 * priority. InternalStart creates a SleepThread, and InternalStop disposes it, which only raises a
 * flag the thread reads on its next wake. Each tick checks IsDisposed and IsStarted on the thread
 * and again inside the dispatched call, so ticks after Stop or Dispose do nothing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;

namespace Core.Shared.Utilities.Tasks
{
    public sealed class SleepTimer : TimerBase
    {
        #region Private Members

        private SleepThread Timer { get; set; }

        #endregion

        #region Constructors and Destructors

        public SleepTimer(IDispatcher dispatcher, string name, DispatcherPriority priority = DispatcherPriority.Normal) : base(dispatcher, name, priority)
        {
        }

        #endregion

        #region TimerBase implementation

        protected override TimeSpan GetInterval()
        {
            // Zero while no SleepThread exists, that is, before Start or after Stop.
            return Timer?.Interval ?? TimeSpan.Zero;
        }

        protected override void InternalStart(Action action, TimeSpan interval)
        {
            Timer = new SleepThread(Name, interval,
                () =>
                {
                    if (IsDisposed || IsStarted == false)
                        return;

                    // Recorded on the pulse thread before dispatching, not when the action runs.
                    LastTickAtInUTC = DateTime.UtcNow;
                    Dispatcher.Invoke(
                        () =>
                        {
                            // Rechecked because Stop or Dispose may happen between posting and
                            // running.
                            if (IsDisposed || IsStarted == false)
                                return;

                            action();
                        },
                        Priority);
                });
        }

        protected override void InternalStop()
        {
            Timer.Dispose();
            Timer = null;
        }

        #endregion

        #region SleepThread class

        private class SleepThread : DisposableObjectBase
        {
            #region Private Members

            private Action Action { get; }
            private Thread PulseThread { get; set; }
            private string Name { get; }
            private bool Stop { get; set; }
            public TimeSpan Interval { get; }

            #endregion

            #region Constructors and Destructors

            public SleepThread(string name, TimeSpan interval, Action action)
            {
                Name = name;
                Interval = interval;
                Action = action;
                StartThread();
            }

            #endregion

            #region Overrides

            protected override void Dispose(bool disposing)
            {
                if (IsDisposed)
                    return;

                if (disposing)
                    StopThread();

                base.Dispose(disposing);
            }

            #endregion

            #region Private Methods

            private void StartThread()
            {
                PulseThread = new Thread(() =>
                {
                    var stopwatch = Stopwatch.StartNew();
                    while (true)
                    {
                        // Ticks land on the first wake after the interval has passed, e.g. near 30
                        // ms for a 25 ms interval. A stop takes effect at the next wake, and the
                        // thread is not joined.
                        Thread.Sleep(10);
                        if (Stop)
                            break;

                        if (stopwatch.Elapsed < Interval)
                            continue;

                        // Restarted before Action runs, so the action's own duration counts toward
                        // the next interval.
                        stopwatch.Reset();
                        stopwatch.Start();

                        Action();
                    }
                })
                {
                    // Background, so a running timer doesn't keep the process alive.
                    IsBackground = true,
                    Name = $"Thread for Timer {Name}"
                };
                PulseThread.Start();
            }

            private void StopThread()
            {
                Stop = true;
            }

            #endregion
        }

        #endregion
    }
}
