using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// A background thread - that waits for caller to 'Step'
    /// (Then runs the next action in the steps given
    /// and waits until complete)
    /// </summary>
    public class BlockableActionSequenceBackgroundThread : IDisposable
    {
        /// <summary>
        /// One step and its result. CompletedEvent is set only after the action has run, whether it
        /// returned or threw.
        /// </summary>
        private class SingleAction
        {
            public System.Action Action { get; private set; }
            public ManualResetEvent CompletedEvent { get; private set; }
            public Exception ExceptionThrown { get; set; }
            public SingleAction(System.Action action)
            {
                Action = action;
                CompletedEvent = new ManualResetEvent(false);
                ExceptionThrown = null;

            }
        }

        private readonly List<SingleAction> _workSteps;
        private readonly AutoResetEvent _nextActionTrigger = new AutoResetEvent(false);
        private readonly ManualResetEvent _disposeRequested = new ManualResetEvent(false);
        private volatile int _actionsCompleteCount;
        private readonly Thread _workerThread;

        public BlockableActionSequenceBackgroundThread(IEnumerable<System.Action> workSteps,
            string backgrounrThreadName = "BackgroundBlockableThread")
        {
            // Steps are copied into a list at construction, so later changes to the source have no
            // effect, and sequence numbers are 0-based positions in it.
            _workSteps = workSteps.Select(x => new SingleAction(x)).ToList();

            _workerThread = new Thread(() =>
            {
                Thread.CurrentThread.Name = backgrounrThreadName;
                Thread.CurrentThread.IsBackground = true;
                // This pre-sets the trigger, so step 0 runs as soon as the thread starts, and each
                // Step call releases one further step.
                _nextActionTrigger.Set();
                RunSteps();

            });
        }

        /// <summary>
        /// Start the thread to begin waiting for user to 'Step'.
        /// </summary>
        public void StartSteps()
        {
            _workerThread.Start();
        }

        private void RunSteps()
        {
            foreach (var w in _workSteps)
            {
                // Checking dispose first means a dispose request wins over a pending Step.
                var i = WaitHandle.WaitAny(new WaitHandle[] { _disposeRequested, _nextActionTrigger });

                // Returning here leaves this and all later steps without their CompletedEvent set.
                if (i == 0) //disposeRequested
                {
                    return;
                }
                try
                {
                    w.Action();
                }
                catch (Exception e)
                {
                    // The exception is kept for WaitForAction rather than ending the thread, so
                    // later steps can still run.
                    w.ExceptionThrown = e;
                }
                w.CompletedEvent.Set();
                _actionsCompleteCount++;
            }
        }
        /// <summary>
        /// Returns a task which is completed when the action requested is complete. Exceptions thrown duration
        /// the steps are thrown when task is waited on
        /// </summary>
        /// <param name="sequenceNumber"></param>
        /// <returns></returns>
        public Task WaitForActionTask(int sequenceNumber)
        {
            // The wait runs on a pool thread. A stored step exception is rethrown there and
            // surfaces wrapped in an AggregateException when the task is waited on.
            return Task.Factory.StartNew(() =>
            {
                var exception = WaitForAction(sequenceNumber);
                if (exception != null)
                {
                    throw exception;
                }
            });
        }


        /// <summary>
        /// Block thread until given Step is complete (And returned any exceptions thrown)
        /// </summary>
        /// <param name="sequenceNumber"></param>
        /// <returns></returns>
        public Exception WaitForAction(int sequenceNumber)
        {
            // A sequenceNumber outside 0 to Count - 1 throws ArgumentOutOfRangeException.
            // Otherwise this blocks until that step has run.
            _workSteps[sequenceNumber].CompletedEvent.WaitOne();
            return _workSteps[sequenceNumber].ExceptionThrown;
        }


        /// <summary>
        /// Allow thread to proceed to next step
        /// </summary>
        public void Step()
        {
            // The trigger is auto-reset, so several Step calls made before the worker waits count
            // as one.
            _nextActionTrigger.Set();
        }

        public void Dispose()
        {
            _disposeRequested.Set();

            if (_workerThread.ThreadState != ThreadState.Unstarted)
            {
                // Wait handles are released only if the worker exits within 500 ms. Otherwise they
                // are left undisposed so the running thread can keep using them.
                if (_workerThread.Join(500))
                {
                    _nextActionTrigger.Dispose();
                    _workSteps.ForEach(w=>w.CompletedEvent.Dispose());
                }
            }

     
        }

    }
}
