/*
 * Thumbnail proxy that downloads the raw image content for one id instead of a JSON entity, while
 * the list and child queries throw. GetAsync hands EndpointUrl/{id} to
 * WebRequestUtils.DownloadContentAsync. It then wraps the detected file format and the bytes in a
 * ThumbnailModel whose Id, Name and Thumbnail all hold that id.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;
    using Core.Shared.Utilities.Services;

    public sealed class DMPThumbnails : DMPEntityBase<ThumbnailModel>, IDMPThumbnails
    {
        public DMPThumbnails(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        public override async Task<ThumbnailModel> GetAsync(string accessToken, string id, TimeSpan timeout = default)
        {
            // The download is given only the URL; the access token and the timeout parameters are
            // not passed to it.
            var (fileFormat, bytes) = await WebRequestUtils.DownloadContentAsync(this.EndpointUrl + "/" + id);
            if (fileFormat == Utilities.FileAndDisk.FileFormat.Unknown || bytes == null)
            {
                // An unrecognised format or missing content yields null rather than an exception,
                // so callers must check the result.
                return null;
            }

            var result = new ThumbnailModel
            {
                Id = id,
                Name = id,
                Thumbnail = id,
                FileFormat = fileFormat,
                Bytes = bytes
            };

            return result;
        }
        
        public override Task<IEnumerable<ThumbnailModel>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            throw new NotSupportedException("Only GetAsync() is supported.");
        }

        public override Task<IEnumerable<ThumbnailModel>> GetByParentAsync(string accessToken, string parentId, TimeSpan timeout = default)
        {
            throw new NotSupportedException("Only GetAsync() is supported.");
        }
    }
}
