using System.ComponentModel;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Enumerates all the general metadata supported by the DMP
    /// </summary>
    public enum GeneralMetadata
    {
        /// <summary>
        /// Unspecified general metadata
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Image type
        /// </summary>
        [Description("Image type")]
        ImageType
    }
}
