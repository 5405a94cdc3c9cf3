/*
 * File proxy that can only list files under a dataset. The parent id is sent as the datasetId
 * query parameter, and both the full list and the single-item lookup throw NotSupportedException.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPFiles : DMPEntityBase<FileModel>, IDMPFiles
    {
        public DMPFiles(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        protected override string FormatGetByParentUrl(string parentId)
        {
            // Parent "11" gives EndpointUrl?datasetId=11.
            return this.EndpointUrl + "?datasetId=" + parentId;
        }

        public override Task<IEnumerable<FileModel>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }

        public override Task<FileModel> GetAsync(string accessToken, string id, TimeSpan timeout = default)
        {
            // A lookup by id is refused as well, so a file can only be found through its dataset's
            // list.
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }
    }
}
