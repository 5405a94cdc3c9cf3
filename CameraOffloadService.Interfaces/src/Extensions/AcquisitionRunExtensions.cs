/*
 * Copies an acquisition run's state onto an existing instance, so callers can keep one object
 * reference and refresh it in place. UpdateWith assigns every settable property from the other
 * model and returns the target for chaining. Reset reuses UpdateWith with a freshly constructed
 * model, so after a reset the target holds exactly the defaults a new AcquisitionRunModel has.
 */
using CameraOffloadService.Interfaces.AcquisitionRun;

namespace CameraOffloadService.Interfaces.Extensions
{
    /// <summary>
    /// Provides extension methods targeting Acquisition Run
    /// </summary>
    public static class AcquisitionRunExtensions
    {
        /// <summary>
        /// Updates instance values with the values on another instance
        /// </summary>
        /// <param name="acquisitionRunModel">Target instance</param>
        /// <param name="otherAcquisitionRunModel">Other instance</param>
        /// <returns>Updated reference to target instance</returns>
        public static AcquisitionRunModel UpdateWith(this AcquisitionRunModel acquisitionRunModel, AcquisitionRunModel otherAcquisitionRunModel)
        {
            // Neither argument is checked for null; a null target or source throws a
            // NullReferenceException on this first assignment.
            acquisitionRunModel.AcquisitionRunId = otherAcquisitionRunModel.AcquisitionRunId;
            acquisitionRunModel.ProviderId = otherAcquisitionRunModel.ProviderId;
            acquisitionRunModel.SessionId = otherAcquisitionRunModel.SessionId;
            acquisitionRunModel.StartJobAtDMP = otherAcquisitionRunModel.StartJobAtDMP;
            acquisitionRunModel.DMPDatasetId = otherAcquisitionRunModel.DMPDatasetId;
            acquisitionRunModel.DMPEnableQualityMonitoring = otherAcquisitionRunModel.DMPEnableQualityMonitoring;
            acquisitionRunModel.DMPJobId = otherAcquisitionRunModel.DMPJobId;
            acquisitionRunModel.NrOfInProgressOffloads = otherAcquisitionRunModel.NrOfInProgressOffloads;
            acquisitionRunModel.NrOfFinishedOffloads = otherAcquisitionRunModel.NrOfFinishedOffloads;
            acquisitionRunModel.NrOfFailedOffloads = otherAcquisitionRunModel.NrOfFailedOffloads;
            acquisitionRunModel.NrOfStaleOffloads = otherAcquisitionRunModel.NrOfStaleOffloads;
            // IsCompleted and AverageOffloadedBytesPerSecond are not copied because they are
            // computed from Status, TimeSpentOffloading and BytesOffloaded, which are all copied
            // here.
            acquisitionRunModel.BytesOffloaded = otherAcquisitionRunModel.BytesOffloaded;
            acquisitionRunModel.TimeSpentOffloading = otherAcquisitionRunModel.TimeSpentOffloading;
            acquisitionRunModel.Status = otherAcquisitionRunModel.Status;
            acquisitionRunModel.StartedAtUtc = otherAcquisitionRunModel.StartedAtUtc;
            acquisitionRunModel.StoppedAtUtc = otherAcquisitionRunModel.StoppedAtUtc;
            acquisitionRunModel.LastUpdatedAtUtc = otherAcquisitionRunModel.LastUpdatedAtUtc;
            return acquisitionRunModel;
        }
        /// <summary>
        /// Resets a instance
        /// </summary>
        /// <param name="acquisitionRunModel">Target instance</param>
        /// <returns>Updated reference to target instance</returns>
        public static AcquisitionRunModel Reset(this AcquisitionRunModel acquisitionRunModel)
        {
            // A new model has null strings, zero counters, TimeSpan.Zero, Unknown status and
            // DateTime.MinValue times, so the target ends up in that state, including a null
            // AcquisitionRunId, while keeping its reference identity.
            return acquisitionRunModel.UpdateWith(new AcquisitionRunModel());
        }
    }
}
