using System;

namespace CameraOffloadService.Interfaces.AcquisitionRun
{
    /// <summary>
    /// Acquisition Run model as shared with the Camera Offload Service
    /// </summary>
    public sealed class AcquisitionRunModel
    {
        /// <summary>
        /// Gets a boolean indicating if this acquisition run is within a completed status
        /// </summary>
        public bool IsCompleted => IsStatusCompleted(Status);
        /// <summary>
        /// Gets the average offloaded bytes per second
        /// </summary>
        public UInt32 AverageOffloadedBytesPerSecond => GetAverageOffloadedBytesPerSecond(TimeSpentOffloading, BytesOffloaded);

        /// <summary>
        /// Gets or sets the acquisition run id
        /// </summary>
        public string AcquisitionRunId { get; set; }
        /// <summary>
        /// Gets or sets the provider id
        /// </summary>
        public string ProviderId { get; set; }
        /// <summary>
        /// Gets or sets the session id
        /// </summary>
        public string SessionId { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if a job should start at DMP
        /// </summary>
        public bool StartJobAtDMP { get; set; }
        /// <summary>
        /// Gets or sets the DMP dataset id
        /// </summary>
        public string DMPDatasetId { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if DMP quality monitoring should be enabled
        /// </summary>
        public bool DMPEnableQualityMonitoring { get; set; }
        /// <summary>
        /// Gets or sets the DMP job id
        /// </summary>
        public string DMPJobId { get; set; }
        /// <summary>
        /// Gets or sets the number of in progress offloads
        /// </summary>
        public UInt32 NrOfInProgressOffloads { get; set; }
        /// <summary>
        /// Gets or sets the number of finished offloads
        /// </summary>
        public UInt32 NrOfFinishedOffloads { get; set; }
        /// <summary>
        /// Gets or sets the number of failed offloads
        /// </summary>
        public UInt32 NrOfFailedOffloads { get; set; }
        /// <summary>
        /// Gets or sets the number of stale offloads
        /// </summary>
        public UInt32 NrOfStaleOffloads { get; set; }
        /// <summary>
        /// Gets or sets the number of bytes offloaded thus far
        /// </summary>
        public UInt64 BytesOffloaded { get; set; }
        /// <summary>
        /// Gets or sets the time spent offloading
        /// </summary>
        public TimeSpan TimeSpentOffloading { get; set; }
        /// <summary>
        /// Gets or sets the acquisition run status
        /// </summary>
        public AcquisitionRunStatus Status { get; set; }
        /// <summary>
        /// Gets or sets the acquisition run's start time in UTC
        /// </summary>
        public DateTime StartedAtUtc { get; set; }
        /// <summary>
        /// Gets or sets the acquisition run's stop time in UTC
        /// </summary>
        public DateTime StoppedAtUtc { get; set; }
        /// <summary>
        /// Gets or sets the acquisition run's last update time in UTC
        /// </summary>
        public DateTime LastUpdatedAtUtc { get; set; }

        /// <summary>
        /// Checks if a given acquisition run status is completed
        /// </summary>
        /// <param name="status">Acquisition run status</param>
        /// <returns>True if the acquisition run is completed</returns>
        public static bool IsStatusCompleted(AcquisitionRunStatus status)
        {
            // Stopping is not a completed status. A run in Stopping still reports IsCompleted
            // false until it reaches Stopped or Stale.
            return (status == AcquisitionRunStatus.Stopped || status == AcquisitionRunStatus.Stale);
        }
        /// <summary>
        /// Calculates the average offloaded bytes per second
        /// </summary>
        /// <param name="timeSpentOffloading">Time spent offloading</param>
        /// <param name="bytesOffloaded">Number of bytes offloaded</param>
        public static UInt32 GetAverageOffloadedBytesPerSecond(TimeSpan timeSpentOffloading, ulong bytesOffloaded)
        {
            // A zero or negative duration returns 0, which avoids dividing by zero and the
            // Infinity or negative results that would follow.
            if(timeSpentOffloading <= TimeSpan.Zero)
            {
                return 0;
            }
            // The division is done in double and then cast. For example, 10,000,000 bytes over 4 s
            // gives 2,500,000. Fractions are dropped, and the result is only meaningful up to
            // UInt32.MaxValue bytes per second (about 4 GB/s). Beyond that, the unchecked cast
            // does not give a meaningful value.
            return (UInt32)(bytesOffloaded / timeSpentOffloading.TotalSeconds);
        }
    }
}
