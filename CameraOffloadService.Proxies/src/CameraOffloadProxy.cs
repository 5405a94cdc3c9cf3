using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadInfo;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using Core.Shared.Utilities.Interfaces.Services;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CameraOffloadService.Interfaces;
using Core.Shared.Utilities.Services;

namespace CameraOffloadService.Proxies {

   /// <summary>
   /// Provides proxy to the HTTP CameraOffloadService.
   /// </summary>
   public sealed class CameraOffloadProxy : ProxyBase, ICameraOffload {
      /// <summary>
      /// Base address of the service, built once in the constructor; every request URL in this
      /// class is derived from it, so a proxy always talks to one host and port.
      /// </summary>
      private string ServiceURL { get; }

      /// <summary>
      /// Initializes new instance of <see cref="CameraOffloadProxy"/>.
      /// </summary>
      /// <param name="httpClientService">The HTTP client service.</param>
      /// <param name="hostName">The name of host where CameraOffloadService is running. Can not be null or empty.</param>
      /// <param name="portNumber">The port number where CameraOffloadService is listening for the HTTP requests. Can not be zero.</param>
      public CameraOffloadProxy(IHttpClientService httpClientService, string hostName, uint portNumber)
         : base(httpClientService) {
         // The host name and port are not checked here; the factory rejects an empty host and a
         // zero port before this constructor is reached.
         ServiceURL = Core.Shared.Utilities.Constants.GetServiceURL(hostName, portNumber);
      }

      /// <summary>
      /// Retrieves information about CameraOffloadService such as supported metadata properties, max allowed data size etc.
      /// </summary>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Information about CameraOffloadService.</returns>
      /// <exception cref="InvalidOperationException"/>
      public CameraOffloadInfoModel GetCameraOffloadInfo(TimeSpan timeout = default) {

         string uri = Constants.GetCameraOffloadInfoRequestURL(ServiceURL);
         // Every call goes through HttpClientExecutor so that failures from the HTTP layer surface
         // to callers in one common form, matching the InvalidOperationException documented on
         // each method.
         CameraOffloadInfoModel cameraOffloadInfo = HttpClientExecutor(() => {

            // A default timeout argument is passed through unchanged, and the documented default
            // is an infinite wait, so a caller that omits it can block until the service answers.
            return HttpClientService.Get<CameraOffloadInfoModel>(uri, HttpStatusCode.OK, timeout);
         });

         return cameraOffloadInfo;
      }

      /// <summary>
      /// Request to StartAcquisitionRun. 
      /// In case if all required parameter are valid then new instance of <see cref="StartAcquisitionRunParameters2"/> is returned.
      /// Information from returned <see cref="StartAcquisitionRunParameters2"/> should be used to construct string containing image file paths.
      /// This string can be used later when calling <see cref="IMetadata.SaveMetadata"/>.
      /// </summary>
      /// <param name="parameters">Start acquisition run parameters.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Parameters for the acquisition run to be started.</returns>
      /// <exception cref="InvalidOperationException"/>
      public StartAcquisitionRunParameters2 StartAcquisitionRun(StartAcquisitionRunParameters2 parameters, TimeSpan timeout = default) {

         // Starting a run takes no identifier; the service assigns one and returns it in the
         // parameters it sends back.
         string uri = Constants.GetStartAcquisitionRunRequestURL(ServiceURL);
         StartAcquisitionRunParameters2 acqRun = HttpClientExecutor(() => {

            // The service must answer 201 Created; any other status is treated as a failure even
            // if it is in the 2xx range.
            return HttpClientService.Post<StartAcquisitionRunParameters2>(uri, parameters, HttpStatusCode.Created, timeout);
         });

         return acqRun;
      }

      /// <summary>
      /// Keeps acquisition run alive by providing current ingestion folder disk space information.
      /// </summary>
      /// <param name="acquisitionRunId">The identifier of the acquisition run to be kept alive. Can not be null or empty.</param>
      /// <param name="keepAliveMessage">Message with current disk space information. Maximum path length of strings property is 250. Different file systems have different limitations.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Message with updated disk space information. Maximum path length of strings property is 250. Different file systems have different limitations.</returns>
      /// <exception cref="InvalidOperationException"/>
      public KeepAliveMessage KeepAcquisitionRunAlive(string acquisitionRunId, KeepAliveMessage keepAliveMessage, TimeSpan timeout = default) {

         // The identifier goes into the request path, so it is checked before the URL is built
         // rather than being sent as a malformed path.
         ValidateArg(acquisitionRunId, nameof(acquisitionRunId));
         string uri = Constants.GetKeepAcquisitionRunAliveRequestURL(ServiceURL, acquisitionRunId);
         KeepAliveMessage newKeepAliveMessage = HttpClientExecutor(() => {
            // PATCH is used because the call updates the state of an existing run, and the reply
            // carries the disk space figures as the service sees them.
            return HttpClientService.Patch<KeepAliveMessage>(uri, keepAliveMessage, HttpStatusCode.OK, timeout);
         });

         return newKeepAliveMessage;
      }

      /// <summary>
      /// Request to StopAcquisitionRun.
      /// </summary>
      /// <param name="acquisitionRunId">The identifier of the acquisition run to be stopped. Can not be null or empty and should have valid GUID format.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <exception cref="Core.Shared.Utilities.Exceptions.CameraOffloadOperationFailedException"/>
      /// <exception cref="InvalidOperationException"/>
      public void StopAcquisitionRun(string acquisitionRunId, TimeSpan timeout = default) {

         // The identifier is checked before the URL is built, so a null or empty identifier fails
         // here without any request being sent.
         ValidateArg(acquisitionRunId, nameof(acquisitionRunId));
         string uri = Constants.GetStopAcquisitionRunRequestURL(ServiceURL, acquisitionRunId);
         HttpClientExecutor(() => {

            // Stopping is a DELETE that must return 204 No Content; no body is read back.
            HttpClientService.Delete(uri, HttpStatusCode.NoContent, timeout);
         });
      }

      /// <summary>
      /// Retrieves information about acquisition run.
      /// </summary>
      /// <param name="acquisitionRunId">The identifier of the acquisition run to be retrieved. Can not be null or empty and should have valid GUID format.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Information about the acquisition run.</returns>
      /// <exception cref="Core.Shared.Utilities.Exceptions.CameraOffloadOperationFailedException"/>
      /// <exception cref="InvalidOperationException"/>
      public AcquisitionRunModel GetAcquisitionRun(string acquisitionRunId, TimeSpan timeout = default) {

         // The identifier is validated before any request, as in the other calls that take an
         // identifier.
         ValidateArg(acquisitionRunId, nameof(acquisitionRunId));
         string uri = Constants.GetAcquisitionRunRequestURL(ServiceURL, acquisitionRunId);
         AcquisitionRunModel run = HttpClientExecutor(() => {

            return HttpClientService.Get<AcquisitionRunModel>(uri, HttpStatusCode.OK, timeout);
         });

         return run;
      }

      /// <summary>
      /// Request to StartCameraOffloadJob.
      /// In case if all required parameter are valid then new instance of <see cref="StartCameraOffloadJobParameters"/> is returned.
      /// </summary>
      /// <param name="parameters">Camera offload job parameters.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Parameters for the camera offload job to be started.</returns>
      /// <exception cref="InvalidOperationException"/>
      public StartCameraOffloadJobParameters StartCameraOffloadJob(StartCameraOffloadJobParameters parameters, TimeSpan timeout = default) {

         // Job start returns a body with the job parameters that the service accepted, not the
         // final job state.
         string uri = Constants.GetStartCameraOffloadJobRequestURL(ServiceURL);
         StartCameraOffloadJobParameters job = HttpClientExecutor(() => {

            // The service answers 202 Accepted rather than 201, so the job is queued and may not
            // have started when this returns; GetCameraOffloadJob or the update hub show its
            // progress.
            return HttpClientService.Post<StartCameraOffloadJobParameters>(uri, parameters, HttpStatusCode.Accepted, timeout);
         });

         return job;
      }

      /// <summary>
      /// Request to StopCameraOffloadJob.
      /// </summary>
      /// <param name="cameraOffloadJobId">The identifier of the camera offload job to be stopped. Can not be null or empty and should have valid GUID format.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <exception cref="Core.Shared.Utilities.Exceptions.CameraOffloadOperationFailedException"/>
      /// <exception cref="InvalidOperationException"/>
      public void StopCameraOffloadJob(string cameraOffloadJobId, TimeSpan timeout = default) {

         ValidateArg(cameraOffloadJobId, nameof(cameraOffloadJobId));
         string uri = Constants.GetStopCameraOffloadJobRequestURL(ServiceURL, cameraOffloadJobId);
         HttpClientExecutor(() => {

            // As with acquisition runs, a stop must return 204 No Content or it is treated as a
            // failure.
            HttpClientService.Delete(uri, HttpStatusCode.NoContent, timeout);
         });
      }

      /// <summary>
      /// Retrieves information about camera offload job.
      /// </summary>
      /// <param name="cameraOffloadJobId">The identifier of the camera offload job. Can not be null or empty and should have valid GUID format.</param>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Parameters for the camera offload job.</returns>
      /// <exception cref="Core.Shared.Utilities.Exceptions.CameraOffloadOperationFailedException"/>
      /// <exception cref="InvalidOperationException"/>
      public CameraOffloadJobModel GetCameraOffloadJob(string cameraOffloadJobId, TimeSpan timeout = default) {

         // The identifier is validated before the request so that it cannot produce a malformed
         // path.
         ValidateArg(cameraOffloadJobId, nameof(cameraOffloadJobId));
         string uri = Constants.GetCameraOffloadJobRequestURL(ServiceURL, cameraOffloadJobId);
         CameraOffloadJobModel job = HttpClientExecutor(() => {

            return HttpClientService.Get<CameraOffloadJobModel>(uri, HttpStatusCode.OK, timeout);
         });

         return job;
      }

      /// <summary>
      /// Downloads a service log file as .zip archive file asynchronously.
      /// </summary>
      /// <param name="targetPath">Output log file .zip file name with full path. Can not be null or empty.</param>
      /// <returns>Full path to the saved log file on success. On failure returns empty string.</returns>
      /// <exception cref="InvalidOperationException"/>
      public Task<string> GetLogFilesAsync(string targetPath) {

         // This call does not go through HttpClientExecutor and takes no timeout; errors and the
         // empty-string result come from the download helper.
         Task<string> task = WebRequestUtils.DownloadFileAsync(Constants.GetLogFilesURL(ServiceURL), targetPath);
         return task;
      }

      /// <summary>
      /// Retrieves all available configuration properties which can be accessed by client.
      /// </summary>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Configuration properties that could be accessed by client.</returns>
      /// <exception cref="ArgumentNullException" />
      /// <exception cref="InvalidOperationException" />
      public ConfigurationModel GetConfiguration(TimeSpan timeout = default) {

         string uri = Constants.GetConfigurationURL(ServiceURL);
         ConfigurationModel configuration = HttpClientExecutor(() => {

            // Only the properties the service exposes to clients are returned, not its full
            // configuration.
            return HttpClientService.Get<ConfigurationModel>(uri, HttpStatusCode.OK, timeout);
         });

         return configuration;
      }
   }
}
