using CameraOffloadService.Interfaces.MetadataJob;
using System;

namespace CameraOffloadService.Interfaces.CameraOffloadJob
{
    /// <summary>
    /// Camera offload job model as shared with the Camera Offload Service
    /// </summary>
    public sealed class CameraOffloadJobModel
    {
        /// <summary>
        /// Gets a boolean indicating if this job is within a completed status
        /// </summary>
        public bool IsCompleted => IsStatusCompleted(Status);
        /// <summary>
        /// Gets the time spent offloading
        /// </summary>
        public TimeSpan TimeSpentOffloading => (Offloaded ? (OffloadedAtUtc - StartedAtUtc) : TimeSpan.Zero);

        /// <summary>
        /// Gets or sets the acquisition run id
        /// </summary>
        public string AcquisitionRunId { get; set; }
        /// <summary>
        /// Gets or sets the camera offload job id
        /// </summary>
        public string CameraOffloadJobId { get; set; }
        /// <summary>
        /// Gets or sets the acquisition id
        /// </summary>
        public string AcquisitionId { get; set; }
        /// <summary>
        /// Gets or sets the acquisition image type
        /// </summary>
        public AcquisitionImageType AcquisitionImageType { get; set; }
        /// <summary>
        /// Gets or sets the camera offload job status
        /// </summary>
        public CameraOffloadJobStatus Status { get; set; }
        /// <summary>
        /// Gets or sets the camera id
        /// </summary>
        public string CameraId { get; set; }
        /// <summary>
        /// Gets or sets the source location for the camera file
        /// </summary>
        public string Source { get; set; }
        /// <summary>
        /// Gets or sets the relative location for the acquisition file
        /// </summary>
        public string RelativeAcquisitionFileLocation { get; set; }
        /// <summary>
        /// Gets or sets the absolute location for the acquisition file
        /// </summary>
        public string AbsoluteAcquisitionFileLocation { get; set; }
        /// <summary>
        /// Gets or sets the acquisition file id
        /// </summary>
        public string AcquisitionFileId { get; set; }
        /// <summary>
        /// Gets or sets the size of the file to offload in bytes
        /// </summary>
        public long SizeInBytes { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if the file should be imported at the target DMP
        /// </summary>
        public bool RegisterAtDMP { get; set; }
        /// <summary>
        /// Gets or sets known metadata for the file
        /// </summary>
        public PropertyValue[] Metadata { get; set; } = Array.Empty<PropertyValue>();
        /// <summary>
        /// Gets or sets total bytes to offload
        /// </summary>
        public long TotalBytesToOffload { get; set; }
        /// <summary>
        /// Gets or sets the number bytes that have been offloaded thus far
        /// </summary>
        public long BytesOffloaded { get; set; }
        /// <summary>
        /// Gets or sets camera offload action (copy, move, etc)
        /// </summary>
        public CameraOffloadJobAction OffloadAction { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if the job has been offloaded
        /// </summary>
        public bool Offloaded { get; set; }
        /// <summary>
        /// Gets or sets the job scheduling time in UTC
        /// </summary>
        public DateTime ScheduledAtUtc { get; set; }
        /// <summary>
        /// Gets or sets the job start time in UTC
        /// </summary>
        public DateTime StartedAtUtc { get; set; }
        /// <summary>
        /// Gets or sets the job offloading time in UTC
        /// </summary>
        public DateTime OffloadedAtUtc { get; set; }
        /// <summary>
        /// Gets or sets the job ending time in UTC
        /// </summary>
        public DateTime FinishedAtUtc { get; set; }
        /// <summary>
        /// Gets or sets the job's last update time in UTC
        /// </summary>
        public DateTime LastUpdatedAtUtc { get; set; }

        /// <summary>
        /// Checks if a given camera offload job status is completed
        /// </summary>
        /// <param name="status">Camera offload job status</param>
        /// <returns>True if the camera offload job is completed</returns>
        public static bool IsStatusCompleted(CameraOffloadJobStatus status)
        {
            // Registering, Scheduled and Running are not completed. A job that has been offloaded
            // but is still registering at the DMP reports IsCompleted false.
            return status == CameraOffloadJobStatus.Completed || status == CameraOffloadJobStatus.Failed || status == CameraOffloadJobStatus.Stale;
        }
    }
}
