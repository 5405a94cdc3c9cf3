using CameraOffloadService.Interfaces.CameraOffloadJob;
using System;
using System.Threading.Tasks;

namespace CameraOffloadService.Interfaces.Proxies
{
    /// <summary>
    /// Factory for creating camera offload job proxies
    /// We had coupling issues with the COS.Proxy project (dependency on Camera Offload Service "internal" components)
    /// To prevent having the Camera Offload Service project having to depend indirectly on what's in the Camera Offload Service
    /// "internal" components this factory (interface exists in the interfaces project) was introduced
    /// </summary>
    public interface ICameraOffloadJobScheduler
    {
        /// <summary>
        /// Schedules a camera offload job async
        /// </summary>
        /// <param name="startCameraOffloadJobParameters">Camera offload job parameters</param>
        /// <param name="blockUntilScheduled">True if the method should return when the job was scheduled, false if returning right away</param>
        /// <param name="retryTimeout">Timeout for retries</param>
        /// <param name="taskCompletedWhenScheduled">When true the returned task will be marked as completed as soon as the job is placed on "Scheduled" stage otherwise will only be marked as completed when the job is finished / failed / stale</param>
        Task<CameraOffloadJobModel> StartCameraOffloadJobAsync(StartCameraOffloadJobParameters startCameraOffloadJobParameters, bool blockUntilScheduled = false, TimeSpan retryTimeout = default(TimeSpan), bool taskCompletedWhenScheduled = false);
        /// <summary>
        /// Refreshes server endpoint to be used. Next time a new job is scheduled the server endpoint should be re-assessed
        /// </summary>
        void Refresh();
    }
}
