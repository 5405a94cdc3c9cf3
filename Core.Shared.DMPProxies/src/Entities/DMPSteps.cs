/*
 * Step proxy that can only list steps under a workflow. The parent id is sent as the workflowId
 * query parameter, and both the full list and the single-item lookup throw NotSupportedException.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPSteps : DMPEntityBase<StepModel>, IDMPSteps
    {
        public DMPSteps(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        protected override string FormatGetByParentUrl(string parentId)
        {
            // Parent "2" gives EndpointUrl?workflowId=2.
            return this.EndpointUrl + "?workflowId=" + parentId;
        }

        public override Task<IEnumerable<StepModel>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }

        public override Task<StepModel> GetAsync(string accessToken, string id, TimeSpan timeout = default)
        {
            // A lookup by id is refused as well, so a step can only be found through its
            // workflow's list.
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }
    }
}
