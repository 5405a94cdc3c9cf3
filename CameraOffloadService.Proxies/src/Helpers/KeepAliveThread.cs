/*
 * Sends keep-alive messages for one acquisition run to the camera offload service, at a fixed
 * interval from a SleepTimer on a private dispatcher. Start records the run id and token source
 * and starts the timer if it is not yet running. Trigger sends one message at once on the same
 * dispatcher. A failed send is logged and raises KeepAliveFailed with the run id and the send
 * time.
 */
using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.Proxies;
using Core.Shared.Utilities.Dispatcher;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Logging;
using Core.Shared.Utilities.Tasks;
using System;

namespace CameraOffloadService.Proxies.Helpers
{
    // A SleepTimer with a short period, just aggressive enough not to miss a message to Camera Offload Service.
    public sealed class KeepAliveThread : DisposableObjectBase, IKeepAliveThread, IKeepAliveThreadEvents
    {
        private const string DispatcherId = "KeepAliveThreadDispatcher";
        private ICameraOffload CameraOffload { get; }
        private TimeSpan Interval { get; }
        private ILogMessage Log { get; }
        private Dispatcher Dispatcher { get; }
        private SleepTimer Timer { get; }
        private string AcquisitionRunId { get; set; }
        /// <summary>
        /// Read on every send, so each message carries the token current at that moment.
        /// </summary>
        private Func<string> GetDMPAccessToken { get; set; }

        public event Action<(string acquisitionRunId, DateTime timeStamp)> KeepAliveFailed;
        /// <summary>
        /// The object serves as its own event surface.
        /// </summary>
        public IKeepAliveThreadEvents Events => this;

        public KeepAliveThread(ICameraOffload cameraOffload, TimeSpan interval, ILogMessage log = null)
        {
            // Intervals under 100 ms are rejected.
            if (interval < TimeSpan.FromMilliseconds(100))
            {
                throw new ArgumentOutOfRangeException(nameof(interval), interval, null);
            }

            CameraOffload = cameraOffload;
            Interval = interval;
            Log = log ?? new NoLogMessage();
            Dispatcher = new Dispatcher(DispatcherId, "Dispatcher for AcquisitionRun KeepAlive messages");
            Timer = new SleepTimer(Dispatcher, "Timer for AcquisitionRun KeepAlive messages", DispatcherPriority.Background);
        }

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                Timer.Stop();
                Timer.Dispose();
                Dispatcher.Dispose();
            }

            base.Dispose(disposing);
        }

        public void Start(string acquisitionRunId, Func<string> getDMPAccessToken)
        {
            // Calling Start again while running only swaps the run id and token source; the timer
            // keeps its schedule and the next send uses the new values.
            AcquisitionRunId = acquisitionRunId;
            GetDMPAccessToken = getDMPAccessToken;
            
            if (!Timer.IsStarted)
            {
                Timer.Start(KeepAcquisitionRunAlive, Interval);
            }
        }

        /// <summary>Send a KeepAlive event, as soon as possible.</summary>
        public void Trigger()
        {
            if (!Timer.IsStarted) // Cannot trigger while not started (ex. when not connected ot camera offload)
            {
                return;
            }

            // Runs on the timer's dispatcher, so a triggered send does not overlap a timed send.
            Dispatcher.Invoke(KeepAcquisitionRunAlive);
        }

        public void Stop()
        {
            Timer.Stop();
        }

        private void KeepAcquisitionRunAlive()
        {
            // Taken before the call, so a failure reports when the send began.
            var timeStamp = DateTime.UtcNow;

            try
            {
                // A throwing token getter is caught here too and reported as a failed keep-alive.
                CameraOffload.KeepAcquisitionRunAlive(AcquisitionRunId, new KeepAliveMessage
                {
                    SendTimestampInUtc = timeStamp,
                    DMPAccessToken = GetDMPAccessToken()
                });
            }
            catch (Exception ex)
            {
                Log.Warning($"Can not send KeepAlive message for {AcquisitionRunId} to Camera Offload Service.{Environment.NewLine}{ex}");
                KeepAliveFailed?.Invoke((AcquisitionRunId, timeStamp));
            }
        }
    }
}
