/*
 * Workflow proxy that can only list workflows under an experiment. The parent id is sent as the
 * experimentId query parameter, and both the full list and the single-item lookup throw
 * NotSupportedException.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPWorkflows : DMPEntityBase<WorkflowModel>, IDMPWorkflows
    {
        public DMPWorkflows(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        protected override string FormatGetByParentUrl(string parentId)
        {
            // Parent "6" gives EndpointUrl?experimentId=6.
            return this.EndpointUrl + "?experimentId=" + parentId;
        }

        public override Task<IEnumerable<WorkflowModel>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }

        public override Task<WorkflowModel> GetAsync(string accessToken, string id, TimeSpan timeout = default)
        {
            // A lookup by id is refused as well, so a workflow can only be found through its
            // experiment's list.
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }
    }
}
