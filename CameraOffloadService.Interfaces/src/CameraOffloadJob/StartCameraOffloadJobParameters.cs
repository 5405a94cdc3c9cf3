using CameraOffloadService.Interfaces.MetadataJob;
using System;

namespace CameraOffloadService.Interfaces.CameraOffloadJob
{
    /// <summary>
    /// Parameters to start a camera offload job
    /// </summary>
    public sealed class StartCameraOffloadJobParameters
    {
        /// <summary>
        /// Gets or sets the assigned acquisition run id
        /// </summary>
        public string AcquisitionRunId { get; set; }
        /// <summary>
        /// Gets or sets the acquisition id
        /// </summary>
        public string AcquisitionId { get; set; }
        /// <summary>
        /// Gets or sets the camera id
        /// </summary>
        public string CameraId { get; set; }
        /// <summary>
        /// Gets or sets the acquisition image type
        /// </summary>
        public AcquisitionImageType AcquisitionImageType { get; set; }
        /// <summary>
        /// Gets or sets the source location for the camera file
        /// </summary>
        public string Source { get; set; }
        /// <summary>
        /// Gets or sets the relative location for the acquisition file
        /// </summary>
        public string RelativeLocation { get; set; }
        /// <summary>
        /// Gets or sets the size of the file to offload in bytes
        /// </summary>
        public long SizeInBytes { get; set; }
        /// <summary>
        /// Gets or sets a boolean indicating if the file should be imported at the target DMP
        /// </summary>
        public bool RegisterAtDMP { get; set; }
        /// <summary>
        /// Gets or sets the assigned camera offload job id (optional, returned from service)
        /// </summary>
        public string CameraOffloadJobId { get; set; }
        /// <summary>
        /// Gets or sets known metadata for the file
        /// </summary>
        public PropertyValue[] Metadata { get; set; } = Array.Empty<PropertyValue>();
        /// <summary>
        /// Gets or sets the camera offload action
        /// </summary>
        public CameraOffloadJobAction OffloadAction { get; set; }
        /// <summary>
        /// Used to indicate that the job being scheduled is the result of one of Gatan's cameras sending us a file
        /// </summary>
        public bool ForGatanCamera { get; set; }
    }
}
