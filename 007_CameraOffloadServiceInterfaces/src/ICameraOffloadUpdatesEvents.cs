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
        event Action<(string cookie, AcquisitionRunModel acquisitionRunModel)> AcquisitionRunCreated;
        /// <summary>
        /// Fired when an acquisition run model is updated
        /// </summary>
        event Action<(string cookie, AcquisitionRunModel acquisitionRunModel)> AcquisitionRunUpdated;
        /// <summary>
        /// Fired when an acquisition run is removed
        /// </summary>
        event Action<(string cookie, string acquisitionRunId)> AcquisitionRunRemoved;
        /// <summary>
        /// Fired when a camera offload job is created
        /// </summary>
        event Action<(string cookie, CameraOffloadJobModel cameraOffloadJobModel)> CameraOffloadJobCreated;
        /// <summary>
        /// Fired when a camera offload job is updated
        /// </summary>
        event Action<(string cookie, CameraOffloadJobModel cameraOffloadJobModel)> CameraOffloadJobUpdated;
        /// <summary>
        /// Fired when a camera offload job is removed
        /// </summary>
        event Action<(string cookie, string acquisitionRunId, string cameraOffloadJobId)> CameraOffloadJobRemoved;
        /// <summary>
        /// Fired when an acquisition file is registered at the dmp
        /// </summary>
        event Action<(string cookie, AcquisitionFileModel acquisitionFileModel)> AcquisitionFileRegistered;
    }
}
