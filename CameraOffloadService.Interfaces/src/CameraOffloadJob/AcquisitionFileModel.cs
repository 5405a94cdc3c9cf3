namespace CameraOffloadService.Interfaces.CameraOffloadJob
{
    /// <summary>
    /// Acquisition file model
    /// </summary>
    public sealed class AcquisitionFileModel
    {
        /// <summary>
        /// Gets or sets the acquisition run id
        /// </summary>
        public string AcquisitionRunId { get; set; }
        /// <summary>
        /// Gets or sets the camera offload job id
        /// </summary>
        public string CameraOffloadJobId { get; set; }
        /// <summary>
        /// Gets or sets the acquisition file id
        /// </summary>
        public string AcquisitionFileId { get; set; }
        /// <summary>
        /// Gets or sets the acquisition image type
        /// </summary>
        public AcquisitionImageType AcquisitionImageType { get; set; }
        /// <summary>
        /// Gets or sets the absolute location for the acquisition file
        /// </summary>
        public string AbsoluteAcquisitionFileLocation { get; set; }
        /// <summary>
        /// Gets or sets the relative location for the acquisition file
        /// </summary>
        public string RelativeAcquisitionFileLocation { get; set; }
        /// <summary>
        /// Gets or sets the number bytes that have been offloaded thus far
        /// </summary>
        public long BytesOffloaded { get; set; }
    }
}
