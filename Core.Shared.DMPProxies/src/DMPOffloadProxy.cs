/*
 * Drives offload jobs on the DMP service over HTTP. A caller starts a job for a dataset, registers
 * each file under the returned job ID, then stops the job by that ID. Every request goes through
 * the injected HTTP client with the caller's access token. All URLs are built from the single
 * service URL by GetEndpointUrl. A null response from the client becomes DMPBadRequestException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Core.Shared.DMPProxies.Exceptions;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Logging;
using Core.Shared.Utilities.FileAndDisk;

namespace Core.Shared.DMPProxies
{
    public sealed class DMPOffloadProxy : IDMPOffload
    {
        /// <summary>
        /// Field names sent in the body of the file registration request.
        /// </summary>
        private const string JobIdKey = "JobId";
        private const string ExtensionKey = "Extension";
        private const string NameKey = "Name";
        private const string PathKey = "Path";
        private const string JobsEndpoint = "jobs";
        private const string FilesEndpoint = "files";
        private ILogMessage Log { get; }
        private string ServiceUrl { get; }
        private IDMPHttpClient DMPHttpClient { get; }

        public DMPOffloadProxy(string serviceUrl, IDMPHttpClient dmpHttpClient, ILogMessage log = null)
        {
            // A null or empty URL is rejected here because every endpoint URL is built by
            // prefixing it.
            if (string.IsNullOrEmpty(serviceUrl))
            {
                throw new ArgumentException(nameof(serviceUrl));
            }

            ServiceUrl = serviceUrl;
            DMPHttpClient = dmpHttpClient ?? throw new ArgumentNullException(nameof(dmpHttpClient));
            // Falls back to a no-op logger so Log can be called without null checks.
            Log = log ?? new NoLogMessage();
        }

        /// <summary>
        /// Answers locally without contacting the server: the import service is always reported
        /// with an unknown version, and the timeout is not used.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default)
        {
            return Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>
            {
                {Constants.DMPImportService, Shared.Utilities.Constants.Unknown}
            });
        }

        public async Task<string> StartJobAsync(int dataSetId, bool enableQualityMonitoring, string accessToken, TimeSpan timeout = default)
        {
            JobModelResponse result = await StartJobAtDMPAsync(dataSetId, enableQualityMonitoring, accessToken, timeout);
            if (result == null)
            {
                throw new DMPBadRequestException("Did not get a valid response object back.");
            }

            // A response with a null or empty ID yields an empty string, so the caller never gets
            // a null job ID.
            return string.IsNullOrEmpty(result.Id) ? string.Empty : result.Id;
        }

        public async Task<int> RegisterFileAsync(string jobId, string relativePath, string accessToken, TimeSpan timeout = default)
        {
            StoredDMPFile result = await RegisterFileToDMPAsync(jobId, relativePath, accessToken, timeout);
            if (result == null)
            {
                throw new DMPBadRequestException("Did not get a valid response object back.");
            }

            return result.EntityId;
        }

        public async Task StopJobAsync(string jobId, string accessToken, TimeSpan timeout = default)
        {
            // A missing ID only logs a warning and returns without sending a request, so stopping
            // a job that never started does not throw.
            if (string.IsNullOrEmpty(jobId))
            {
                Log.Warning($"Error while stopping acquisition run. No ID was provided.");
                return;
            }

            await DMPHttpClient.Delete(GetEndpointUrl(JobsEndpoint, jobId), accessToken, timeout);
        }

        private async Task<StoredDMPFile> RegisterFileToDMPAsync(string jobId, string relativePath, string accessToken, TimeSpan timeout = default)
        {
            // Name comes from Path.GetFileNameWithoutExtension, e.g. "run1/img_001.tiff" gives
            // "img_001". The extension and the Unix-style path come from FileUtils.
            return await DMPHttpClient.Post<StoredDMPFile>(GetEndpointUrl(FilesEndpoint), accessToken, new Dictionary<string, string>
            {
                {JobIdKey, jobId},
                {ExtensionKey, FileUtils.GetExtensionWithoutDot(relativePath)},
                {NameKey, Path.GetFileNameWithoutExtension(relativePath)},
                {PathKey, FileUtils.ToUnix(relativePath)}
            }, timeout);
        }

        private async Task<JobModelResponse> StartJobAtDMPAsync(int dataSetId, bool enableQualityMonitoring, string accessToken, TimeSpan timeout = default)
        {
            var requestModel = new JobModel
            {
                EntityId = dataSetId,
                EntityType = EntityTypes.Dataset,
                Type = JobTypes.Offload
            };
            // With quality monitoring, the job also requests motion correction and CTF
            // determination. Otherwise Processors keeps its default.
            if (enableQualityMonitoring)
            {
                requestModel.Processors = new [] {ProcessingActions.MotionCorrection, ProcessingActions.CTFDetermination};
            }

            return await DMPHttpClient.Post<JobModelResponse, JobModel>(requestModel, GetEndpointUrl(JobsEndpoint), accessToken, timeout);
        }

        private string GetEndpointUrl(string endpoint, string id = null)
        {
            // With ServiceUrl S, ("jobs", "42") gives "S/jobs/42". A null or whitespace-only id
            // gives "S/jobs", the form used by both POST calls.
            return string.IsNullOrWhiteSpace(id) ? $"{ServiceUrl}/{endpoint}" : $"{ServiceUrl}/{endpoint}/{id}";
        }
    }
}
