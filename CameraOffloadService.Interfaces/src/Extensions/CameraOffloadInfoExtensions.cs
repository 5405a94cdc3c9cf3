using CameraOffloadService.Interfaces.CameraOffloadInfo;
using System.Collections.Generic;

namespace CameraOffloadService.Interfaces.Extensions
{
    /// <summary>
    /// Provides extension methods targeting camera offload's info
    /// </summary>
    public static class CameraOffloadInfoExtensions
    {
        /// <summary>
        /// Updates instance values with the values on another instance
        /// </summary>
        /// <param name="cameraOffloadInfoModel">Target instance</param>
        /// <param name="otherCameraOffloadInfoModel">Other instance</param>
        /// <returns>Updated reference to target instance</returns>
        public static CameraOffloadInfoModel UpdateWith(this CameraOffloadInfoModel cameraOffloadInfoModel, CameraOffloadInfoModel otherCameraOffloadInfoModel)
        {
            // A null argument throws here, before any field has changed.
            cameraOffloadInfoModel.UpTime = otherCameraOffloadInfoModel.UpTime;
            cameraOffloadInfoModel.RootStoragePath = otherCameraOffloadInfoModel.RootStoragePath;
            cameraOffloadInfoModel.AvailableStorageSpaceInBytes = otherCameraOffloadInfoModel.AvailableStorageSpaceInBytes;
            // Versions is never left null. It becomes an empty dictionary when the source has
            // none, which keeps later reads from needing a null check.
            cameraOffloadInfoModel.Versions = new Dictionary<string, string>();
            if (otherCameraOffloadInfoModel.Versions != null)
            {
                // The entries are copied into a new dictionary so later changes to the source
                // dictionary do not show through the target. The entry values are strings, so this
                // copy stands on its own.
                Dictionary<string, string> copyVersions = new Dictionary<string, string>();
                foreach(var entry in otherCameraOffloadInfoModel.Versions)
                {
                    copyVersions.Add(entry.Key, entry.Value);
                }
                cameraOffloadInfoModel.Versions = copyVersions;
            }
            return cameraOffloadInfoModel;
        }
    }
}
