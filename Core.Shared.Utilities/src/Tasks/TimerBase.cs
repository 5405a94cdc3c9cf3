/*
 * Holds the start/stop state shared by dispatcher-based timers, while subclasses supply the
 * mechanism through InternalStart, InternalStop and GetInterval. Start and Stop guard those calls
 * so a subclass isn't started twice without a stop in between.
 */
using System;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Interfaces.Tasks;

namespace Core.Shared.Utilities.Tasks
{
    public abstract class TimerBase : DisposableObjectBase, ITimer
    {
        #region Constructors and Destructors

        protected TimerBase(IDispatcher dispatcher, string name, DispatcherPriority priority)
        {
            Dispatcher = dispatcher;
            Priority = priority;
            Name = name;
        }

        #endregion

        #region ITimer implementation

        public TimeSpan Interval => GetInterval();

        public bool IsStarted { get; private set; }
        public DateTime LastTickAtInUTC { get; set; }

        public IDispatcher Dispatcher { get; }

        public DispatcherPriority Priority { get; }

        public string Name { get; }

        #endregion

        #region Overrides

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
                return;

            if (disposing)
            {
                // Dispose only clears IsStarted and doesn't call InternalStop; subclasses rely on
                // the IsDisposed and IsStarted checks to ignore late ticks.
                IsStarted = false;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Abstract and Virtual Methods

        protected abstract TimeSpan GetInterval();

        protected abstract void InternalStart(Action action, TimeSpan interval);

        protected abstract void InternalStop();

        #endregion

        #region Public Methods

        public void Start(Action action, TimeSpan interval)
        {
            if (IsDisposed)
                return;

            if (IsStarted)
                throw new InvalidOperationException("Already started");

            // Example: 15 ms is below the 20 ms minimum and throws ArgumentOutOfRangeException,
            // while 20 ms is accepted.
            if (interval < Constants.MinimumTimerInterval)
                throw new ArgumentOutOfRangeException(nameof(interval));

            InternalStart(action, interval);
            // Set after InternalStart, so a start that throws leaves the timer stopped and able to
            // start again.
            IsStarted = true;
        }

        public void Stop()
        {
            if (IsDisposed || IsStarted == false)
                return;

            // Cleared before InternalStop, so ticks that race the stop already see the timer as
            // stopped.
            IsStarted = false;
            InternalStop();
        }

        #endregion

    }
}
