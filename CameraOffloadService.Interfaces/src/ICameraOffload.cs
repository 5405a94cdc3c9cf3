using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadInfo;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using System;
using System.Threading.Tasks;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Camera Offload Service
    /// </summary>
    public interface ICameraOffload
    {
        /// <summary>
        /// Gets the camera offload service's information
        /// </summary>
        /// <param name="timeout">Operation timeout</param>
        /// <returns></returns>
        CameraOffloadInfoModel GetCameraOffloadInfo(TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Starts a acquisition run
        /// </summary>
        /// <param name="parameters">Acquisition run parameters / updated parameters that should match what's loaded by Camera Offload Service</param>
        /// <param name="timeout">Operation timeout</param>
        /// <returns>Updated acquisition run parameters that should match what's loaded Camera Offload Service</returns>
        StartAcquisitionRunParameters2 StartAcquisitionRun(StartAcquisitionRunParameters2 parameters, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Keeps a acquisition run alive
        /// </summary>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <param name="keepAliveMessage">Keep alive message with updated DMP access token</param>
        /// <param name="timeout">Operation timeout</param>
        KeepAliveMessage KeepAcquisitionRunAlive(string acquisitionRunId, KeepAliveMessage keepAliveMessage, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Stops a acquisition run
        /// </summary>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <param name="timeout">Operation timeout</param>
        void StopAcquisitionRun(string acquisitionRunId, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Gets the information about a given acquisition run
        /// </summary>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <param name="timeout">Operation timeout</param>
        AcquisitionRunModel GetAcquisitionRun(string acquisitionRunId, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Starts a camera offload job
        /// </summary>
        /// <param name="parameters">Camera offload job parameters</param>
        /// <param name="timeout">Operation timeout</param>
        /// <returns>Updated camera offload job parameters that should match what's loaded Camera Offload Service</returns>
        StartCameraOffloadJobParameters StartCameraOffloadJob(StartCameraOffloadJobParameters parameters, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Stops a camera offload job
        /// </summary>
        /// <param name="cameraOffloadJobId">Target camera offload job id</param>
        /// <param name="timeout">Operation timeout</param>
        void StopCameraOffloadJob(string cameraOffloadJobId, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Gets the information about a given camera offload job
        /// </summary>
        /// <param name="cameraOffloadJobId">Target camera offload job id</param>
        /// <param name="timeout">Operation timeout</param>
        CameraOffloadJobModel GetCameraOffloadJob(string cameraOffloadJobId, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Gets the log files from CameraOffloadService and saves them at the target location
        /// </summary>
        /// <param name="targetPath">Target location to save the information</param>
        /// <returns>Filename and text content of the log retrieved</returns>
        Task<string> GetLogFilesAsync(string targetPath);
        /// <summary>
        /// Gets the camera offload service's configuration
        /// </summary>
        /// <param name="timeout">Operation timeout</param>
        /// <returns>Configuration</returns>
        ConfigurationModel GetConfiguration(TimeSpan timeout = default(TimeSpan));
    }
}
