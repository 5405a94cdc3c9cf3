using CameraOffloadService.Interfaces.MetadataInfo;
using CameraOffloadService.Interfaces.MetadataJob;
using System;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Metadata Service
    /// </summary>
    public interface IMetadata
    {
        /// <summary>
        /// Gets the metadata service's information
        /// </summary>
        /// <param name="timeout">Operation timeout</param>
        /// <returns>Information</returns>
        MetadataInfoModel GetInfo(TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Saves the metadata with given set of metadata parameters
        /// </summary>
        /// <param name="metadataParameters">Metadata parameters</param>
        /// <param name="timeout">Operation timeout</param>
        void SaveMetadata(MetadataJobParameters metadataParameters, TimeSpan timeout = default(TimeSpan));
    }
}
