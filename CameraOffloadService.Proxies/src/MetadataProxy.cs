using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.MetadataInfo;
using CameraOffloadService.Interfaces.MetadataJob;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Core.Shared.Utilities.Interfaces.Services;
using Core.Shared.Utilities.Services;

namespace CameraOffloadService.Proxies {
   /// <summary>
   /// Provides proxy to the HTTP CameraOffloadService. This class is thread-safe
   /// </summary>
   public sealed class MetadataProxy : ProxyBase, IMetadata {
      /// <summary>
      /// Computed once in the constructor and never changed, so concurrent calls share it without
      /// locking.
      /// </summary>
      private readonly string _serviceUrl;
      #region Construction

      /// <summary>
      /// Initializes new instance
      /// </summary>
      /// <param name="httpClientService"> Http service</param>
      /// <param name="hostName">Camera Offload Service host name</param>
      /// <param name="portNumber">Camera Offload Service port number</param>
      public MetadataProxy(IHttpClientService httpClientService, string hostName, uint portNumber) : base(httpClientService) {
         _serviceUrl = Core.Shared.Utilities.Constants.GetServiceURL(hostName, portNumber);
      }
      #endregion

      /// <summary>
      /// Runs before any request, so an invalid call throws argument exceptions and never reaches
      /// the service.
      /// </summary>
      private static void ValidateArguments(MetadataJobParameters metadataParameters) {

         if (metadataParameters == null) {
            throw new ArgumentNullException(nameof(metadataParameters));
         }

         if (String.IsNullOrEmpty(metadataParameters.EntityId)) {
            // An empty entity identifier is reported as ArgumentNullException for the whole
            // parameter object, with the property named in the message.
            throw new ArgumentNullException(nameof(metadataParameters), $"{nameof(metadataParameters)}.{nameof(MetadataJobParameters.EntityId)} can not be null or empty");
         }

         if (metadataParameters.Metadata == null) {
            throw new ArgumentNullException(nameof(metadataParameters), $"{nameof(metadataParameters)}.{nameof(MetadataJobParameters.Metadata)} can not be null");
         }

         // An empty metadata collection is an ArgumentException rather than a null error, so
         // callers can tell an empty set from a missing one.
         if (!metadataParameters.Metadata.Any()) {
            throw new ArgumentException($@"{nameof(metadataParameters)}.{nameof(MetadataJobParameters.Metadata)} properties are missing.", nameof(metadataParameters));
         }
      }

      /// <summary> 
      /// Retrieves information about <see cref="IMetadata"/> such as supported metadata properties
      /// </summary>
      /// <param name="timeout">The time to wait for method to complete. Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <returns>Metadata information.</returns>
      /// <exception cref="InvalidOperationException"/>
      public MetadataInfoModel GetInfo(TimeSpan timeout = default) {

         MetadataInfoModel metadataInfo = HttpClientExecutor(() => {
            return HttpClientService.Get<MetadataInfoModel>(Constants.GetMetadataInfoRequestURL(_serviceUrl), HttpStatusCode.OK, timeout);
         });

         return metadataInfo;
      }

      ///<summary>
      /// Sends metadata of an entity to the Camera Offload Service to be saved.
      /// </summary>
      /// <param name="metadataParameters">The metadata job parameters. Can not be null and must contain an entity identifier and metadata properties.</param>
      /// <param name="timeout">The time to wait for method to complete.Default value is <see cref="Timeout.InfiniteTimeSpan"/>.</param>
      /// <exception cref="ArgumentNullException"/>
      /// <exception cref="ArgumentException"/>
      /// <exception cref="InvalidOperationException"/>
      public void SaveMetadata(MetadataJobParameters metadataParameters, TimeSpan timeout = default) {
         ValidateArguments(metadataParameters);
         HttpClientExecutor(() => {
            // The service answers 202 Accepted, so saving is queued on the service side; the
            // returned body is discarded.
            return HttpClientService.Post<MetadataJobParameters>(Constants.GetSaveMetadataRequestURL(_serviceUrl), metadataParameters, HttpStatusCode.Accepted, timeout);
         });

      }
   }
}
