using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using System;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Camera Offload Service updates events
    /// </summary>
    public interface ICameraOffloadUpdatesEvents
    {
        /// <summary>
        /// Fired when proxy got disconnected from the server
        /// </summary>
        event Action Disconnected;
        /// <summary>
        /// Fired when an acquisition run is created
        /// </summary>
        event Action<(string Cookie, AcquisitionRunModel AcquisitionRun)> AcquisitionRunCreated;
        /// <summary>
        /// Fired when an acquisition run model is updated
        /// </summary>
        event Action<(string Cookie, AcquisitionRunModel AcquisitionRun)> AcquisitionRunUpdated;
        /// <summary>
        /// Fired when an acquisition run is removed
        /// </summary>
        event Action<(string Cookie, string AcquisitionRunId)> AcquisitionRunRemoved;
        /// <summary>
        /// Fired when a camera offload job is created
        /// </summary>
        event Action<(string Cookie, CameraOffloadJobModel CameraOffloadJob)> CameraOffloadJobCreated;
        /// <summary>
        /// Fired when a camera offload job is updated
        /// </summary>
        event Action<(string Cookie, CameraOffloadJobModel CameraOffloadJob)> CameraOffloadJobUpdated;
        /// <summary>
        /// Fired when a camera offload job is removed
        /// </summary>
        event Action<(string Cookie, string CameraOffloadJobId, string BlobSetId)> CameraOffloadJobRemoved;
        /// <summary>
        /// Fired when an acquisition file is registered at the dmp
        /// </summary>
        event Action<(string Cookie, AcquisitionFileModel AcquisitionFile)> AcquisitionFileRegistered;
    }
}
