namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Contains constants related to the Camera Offload Service
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Gets the online service identifier for the Camera Offload Service
        /// </summary>
        public static string CameraOffloadService { get;  } = "CameraOffloadService";
        /// <summary>
        /// Gets the online service identifier for the Metadata Service
        /// </summary>
        public static string MetadataService { get; } = "MetadataService";
        /// <summary>
        /// Gets the online service identifier for the Acquisition Storage Server
        /// </summary>
        public static string AcquisitionStorageServer { get; } = "AcquisitionStorageServer";
        /// <summary>
        /// Gets the log originator for the Camera Offload Service
        /// </summary>
        public static string LogOriginator { get; } = "CameraOffloadService";
        /// <summary>
        /// Gets the SignalR route prefix for web api version v1 (with /CameraOffloadService/v1)
        /// </summary>
        public static string SignalRRoutePrefix { get; } = "CameraOffloadService/v1/hubs";
        /// <summary>
        /// Gets the camera offload updates hub
        /// </summary>
        public static string CameraOffloadUpdatesHub { get; } = "CameraOffloadUpdates";
        /// <summary>
        /// Gets the subscribe to all acquisition runs signalr method
        /// </summary>
        public static string SubscribeToAllAcquisitionRuns { get; } = "SubscribeToAllAcquisitionRuns";
        /// <summary>
        /// Gets the subscribe to acquisition run signalr method
        /// </summary>
        public static string SubscribeToAcquisitionRun { get; } = "SubscribeToAcquisitionRun";
        /// <summary>
        /// Gets the subscribe to all camera offload jobs signalr method
        /// </summary>
        public static string SubscribeToAllCameraOffloadJobs { get; } = "SubscribeToAllCameraOffloadJobs";
        /// <summary>
        /// Gets the subscribe to camera offload job signalr method
        /// </summary>
        public static string SubscribeToCameraOffloadJob { get; } = "SubscribeToCameraOffloadJob";
        /// <summary>
        /// Gets the unsubscribe signalr method
        /// </summary>
        public static string Unsubscribe { get; } = "Unsubscribe";
        /// <summary>
        /// Gets the acquisition run created signalr event
        /// </summary>
        public static string AcquisitionRunCreated { get; } = "AcquisitionRunCreated";
        /// <summary>
        /// Gets the acquisition run updated signalr event
        /// </summary>
        public static string AcquisitionRunUpdated { get; } = "AcquisitionRunUpdated";
        /// <summary>
        /// Gets the acquisition run removed signalr event
        /// </summary>
        public static string AcquisitionRunRemoved { get; } = "AcquisitionRunRemoved";
        /// <summary>
        /// Gets the camera offload job created signalr event
        /// </summary>
        public static string CameraOffloadJobCreated { get; } = "CameraOffloadJobCreated";
        /// <summary>
        /// Gets the camera offload job updated signalr event
        /// </summary>
        public static string CameraOffloadJobUpdated { get; } = "CameraOffloadJobUpdated";
        /// <summary>
        /// Gets the camera offload job removed signalr event
        /// </summary>
        public static string CameraOffloadJobRemoved { get; } = "CameraOffloadJobRemoved";
        /// <summary>
        /// Gets the acquisition file registered signalr event
        /// </summary>
        public static string AcquisitionFileRegistered { get; } = "AcquisitionFileRegistered";

        /// <summary>
        /// Gets the EER .eer file extension
        /// </summary>
        public static string EERExtension => ".eer";

        /// <summary>
        /// Gets the camera offload service web api (v1) get info request url
        /// </summary>
        /// <param name="serviceURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetCameraOffloadInfoRequestURL(string serviceURL)
        {
            // The URL is built by plain concatenation, so serviceURL must not end with a slash or
            // the result contains a double slash. No encoding or null check is done; a null
            // serviceURL yields a string starting with "/".
            return serviceURL + "/" + COSWebAPIRoutePrefix + "/" + InfoRoute;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) start acquisition run request url
        /// </summary>
        /// <param name="serviceURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetStartAcquisitionRunRequestURL(string serviceURL)
        {
            return serviceURL + "/" + COSWebAPI2RoutePrefix + "/" + AcquisitionRunsRoute;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) keep acquisition run alive request url
        /// </summary>
        /// <param name="serviceURL">Service base url</param>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <returns>Url string</returns>
        public static string GetKeepAcquisitionRunAliveRequestURL(string serviceURL, string acquisitionRunId)
        {
            // The keep-alive, stop and get acquisition run URLs are identical strings, so the
            // service must tell them apart by HTTP verb alone. Changing one path without the
            // others moves that operation off the shared route.
            return serviceURL + "/" + COSWebAPIRoutePrefix + "/" + AcquisitionRunsRoute + "/" + acquisitionRunId;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) stop acquisition run request url
        /// </summary>
        /// <param name="serviceURL">Service base url</param>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <returns>Url string</returns>
        public static string GetStopAcquisitionRunRequestURL(string serviceURL, string acquisitionRunId)
        {
            // Same path as the keep-alive and get URLs for this run; only the HTTP method used by
            // the caller distinguishes a stop request.
            return serviceURL + "/" + COSWebAPIRoutePrefix + "/" + AcquisitionRunsRoute + "/" + acquisitionRunId;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) get acquisition run request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <param name="acquisitionRunId">Target acquisition run id</param>
        /// <returns>Url string</returns>
        public static string GetAcquisitionRunRequestURL(string serverURL, string acquisitionRunId)
        {
            // The id is appended unescaped, so an id holding "/", "?" or "#" changes the path or
            // query of the request.
            return serverURL + "/" + COSWebAPIRoutePrefix + "/" + AcquisitionRunsRoute + "/" + acquisitionRunId;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) start camera offload job request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetStartCameraOffloadJobRequestURL(string serverURL)
        {
            // The start, stop and get camera offload job URLs all use the v1 prefix. Unlike
            // acquisition runs, starting a job has no v2 route.
            return serverURL + "/" + COSWebAPIRoutePrefix + "/" + CameraOffloadJobsRoute;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) stop camera offload job request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <param name="cameraOffloadJobId">Target camera offload job id</param>
        /// <returns>Url string</returns>
        public static string GetStopCameraOffloadJobRequestURL(string serverURL, string cameraOffloadJobId)
        {
            // Identical to the get job URL. The operation is chosen by HTTP verb, and the id is
            // appended without escaping.
            return serverURL + "/" + COSWebAPIRoutePrefix + "/" + CameraOffloadJobsRoute + "/" + cameraOffloadJobId;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) get camera offload job request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <param name="cameraOffloadJobId">Target camera offload job id</param>
        /// <returns>Url string</returns>
        public static string GetCameraOffloadJobRequestURL(string serverURL, string cameraOffloadJobId)
        {
            return serverURL + "/" + COSWebAPIRoutePrefix + "/" + CameraOffloadJobsRoute + "/" + cameraOffloadJobId;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) get logs archive request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetLogFilesURL(string serverURL)
        {
            return serverURL + "/" + COSWebAPIRoutePrefix + "/" + LogFilesRoute;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) get configuration request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetConfigurationURL(string serverURL)
        {
            return serverURL + "/" + COSWebAPIRoutePrefix + "/" + ConfigurationRoute;
        }
        /// <summary>
        /// Gets the camera offload service web api (v1) get camera offload updates (signalr hub) request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetCameraOffloadUpdatesURL(string serverURL)
        {
            return serverURL + "/" + SignalRRoutePrefix + "/" + CameraOffloadUpdatesHub;
        }
        /// <summary>
        /// Gets the metadata service web api (v1) get info request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetMetadataInfoRequestURL(string serverURL)
        {
            // The metadata routes use their own prefix, "MetadataService/v1", and never the camera
            // offload prefixes. serverURL here is the metadata service base URL.
            return serverURL + "/" + MetadataWebAPIRoutePrefix + "/" + InfoRoute;
        }
        /// <summary>
        /// Gets the metadata service web api (v1) save metadata request url
        /// </summary>
        /// <param name="serverURL">Service base url</param>
        /// <returns>Url string</returns>
        public static string GetSaveMetadataRequestURL(string serverURL)
        {
            return serverURL + "/" + MetadataWebAPIRoutePrefix + "/" + MetadataRoute;
        }

        /// <summary>
        /// These segments are shared by every URL builder above. Renaming one changes all requests
        /// that use it, and the service side must match.
        /// </summary>
        private const string COSWebAPIRoutePrefix = "CameraOffloadService/v1";
        /// <summary>
        /// Used only by the start acquisition run URL.
        /// </summary>
        private const string COSWebAPI2RoutePrefix = "CameraOffloadService/v2";
        private const string MetadataWebAPIRoutePrefix = "MetadataService/v1";
        private const string InfoRoute = "info";
        private const string AcquisitionRunsRoute = "acquisitionruns";
        private const string CameraOffloadJobsRoute = "cameraoffloadjobs";
        private const string LogFilesRoute = "logfiles";
        private const string ConfigurationRoute = "configuration";
        private const string MetadataRoute = "metadata";
    }
}
