/*
 * Drives an IOM4 acquisition-control COM object for the shared control base. Start keeps the
 * tracker that the COM Start returns, and Wait and WaitForOffloadingFinishedAsync depend on that
 * tracker, so Start must be called first. State converts the COM job state to the OMP server task
 * state on every read.
 */
using Core.Shared.Utilities.Formatters;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Tasks;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using IAcquisitionControl = Iom4AcquisitionRCW.IAcquisitionControl;
using IAcquisitionControlTracker = Iom4AcquisitionRCW.IAcquisitionControlTracker;
using IJobProgress = Iom4AcquisitionRCW.IJobProgress;
using JobState = Iom4AcquisitionRCW.JobState;
using static TemApp.OneOmp.IOM4.Extensions.AcquisitionConversions;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapAcquisitionControl : CapAcquisitionControlBase<IAcquisitionControl>
    {
        /// <summary>
        /// This property is assigned only by Start and stays null before it.
        /// </summary>
        private IAcquisitionControlTracker IOMAcquisitionControlTracker { get; set; }

        protected override Rendario.Applications.Common.Omp.Interface.Interface.ServerTaskState State => IOMAcquisitionControl.State.ToOmpServerTaskState();

        public CapAcquisitionControl(IAcquisitionControl iomAcquisitionControl) : base(iomAcquisitionControl)
        {
        }

        /// <summary>
        /// The object returned by Start must be an IAcquisitionControlTracker; otherwise
        /// ThrowWhenNull throws.
        /// </summary>
        protected override void Start() => IOMAcquisitionControlTracker = IOMAcquisitionControl.Start().As<IAcquisitionControlTracker>()
            .ThrowWhenNull("IOMIAcquisitionControlTracker");

        protected override void Stop() => IOMAcquisitionControl.Stop();

        protected override void Abort() => IOMAcquisitionControl.Abort();

        /// <summary>
        /// Before Start the tracker is null, so Wait returns at once instead of blocking.
        /// </summary>
        protected override void Wait() => IOMAcquisitionControlTracker?.WaitForCompleted();

        protected override System.Threading.Tasks.Task<string[]> WaitForOffloadingFinishedAsync()
        {
            // The tracker must also expose IJobProgress. It is resolved on the calling thread
            // before the background task starts.
            IJobProgress iomJobProgress = IOMAcquisitionControlTracker.As<IJobProgress>().ThrowWhenNull("IOMIJobProgress");

            // Polling runs on a thread-pool thread, so the caller can await offloading without
            // blocking.
            return System.Threading.Tasks.Task.Run(() =>
            {
                // Polling stops at the first terminal state (error, completed or canceled) or when
                // JobOffloadTimeout expires, checking every JobOffloadPollInterval.
                Retry.RetryUntil(iomJobProgress, x => x.State == JobState.JobStateError || x.State == JobState.JobStateCompleted || x.State == JobState.JobStateCanceled,
                    Constants.JobOffloadTimeout, Constants.JobOffloadPollInterval);

                // Error, canceled, or a job still running after the timeout all throw; the message
                // includes the state and the byte counts to help diagnose a partial offload.
                if (iomJobProgress.State != JobState.JobStateCompleted)
                {
                    throw new System.InvalidOperationException($"Offload Job did not complete after {Constants.JobOffloadTimeout.Format()}, " +
                                                               $"State({iomJobProgress.State}), " +
                                                               $"TotalBytesToOffload({iomJobProgress.TotalBytesToTransfer.Format()}), " +
                                                               $"BytesOffloaded({iomJobProgress.TotalBytesTransferred.Format()}).");
                }

                // The output file list is returned only after the job has completed.
                return iomJobProgress.OutputFiles;
            });
        }
    }
}
