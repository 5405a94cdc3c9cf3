using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Queue of actions that can be run on a fixed background thread
    /// - useful for when something has a thread affinity like WinForms or WPF
    /// </summary>
    public class BackgroundMessagePump
    {
        /// <summary>
        /// Read and written under _lockObj, so producers on any thread can enqueue while the pump
        /// thread dequeues.
        /// </summary>
        private readonly Queue<Action> _actions = new Queue<Action>();
        private readonly ManualResetEvent _wakeUp = new ManualResetEvent(false);
        /// <summary>
        /// Starts set, because a new pump has nothing queued. It is reset while an action runs and
        /// set again whenever the queue is seen empty.
        /// </summary>
        private readonly ManualResetEvent _doingNothing = new ManualResetEvent(true);
        private readonly object _lockObj = new object();
        private volatile bool _finished;
        private Thread _thread;

        #region Messages
        public void Start()
        {
            // This is a background thread, so it does not keep the process alive. Start must be
            // called once before StopAsync, which joins this thread.
            _thread = new Thread(Run) { Name = "Background Message Pump", IsBackground=true };
            _thread.Start();            
        }
        public void Run()
        {
            foreach (var action in GetActions())
            {
                // Reset before each action, so BlockUntilEmpty waits for the running action to
                // finish and not just for the queue to drain.
                _doingNothing.Reset();
                action();
            }
            // Set once the loop ends, so waiters are released after a stop.
            _doingNothing.Set();
        }

        private IEnumerable<Action> GetActions()
        {
            while (!_finished)
            {
                // Only an empty queue makes the thread sleep. With a backlog it keeps dequeuing
                // without waiting.
                if (_actions.Count == 0)
                {
                    lock (_lockObj)
                    {
                        if (_actions.Count == 0)
                        {
                            _doingNothing.Set();
                        }
                    }
                    _wakeUp.WaitOne();
                }
                // Checked after waking, so a stop request ends the loop without running any
                // actions still queued.
                if (_finished)
                {
                    yield break;
                }
                Action action;
                lock (_lockObj)
                {
                    action = _actions.Dequeue();
                    // Reset under the same lock as Enqueue. A later AddWork sets the event again,
                    // so a wake-up for new work is not lost.
                    _wakeUp.Reset();
                }
                yield return action;               
            }

        }

        /// <summary>
        /// Stop the pump - the returned task completes when the worker thread has exited
        /// </summary>
        /// <returns></returns>
        public  Task StopAsync()
        {
            _finished = true;
            _wakeUp.Set();   //stop worker loop waiting indefinitely
            // The join blocks on a pool thread rather than the caller's thread, so the caller can
            // await it.
            return Task.Run(() => _thread.Join());
        }

        public void AddWork(Action action)
        {
            lock (_lockObj)
            {
                _actions.Enqueue(action);
                _doingNothing.Reset();
                // Set under the same lock as the worker's Reset, so a set event always means the
                // queue holds an item.
                _wakeUp.Set();  //    wake up thread - there are actions in queue
            }
        }

        /// <summary>
        /// block until message pump has completed all queued actions
        /// WARNING: only call this from other threads - never from the message pump thread!
        /// </summary>
        public void BlockUntilEmpty()
        {
            _doingNothing.WaitOne();
        }
        #endregion

    }
}
