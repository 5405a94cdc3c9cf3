/*
 * Experiment proxy that can only list experiments under a project. The parent id is sent as the
 * projectId query parameter, and both the full list and the single-item lookup throw
 * NotSupportedException.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPExperiments : DMPEntityBase<ExperimentModel>, IDMPExperiments
    {
        public DMPExperiments(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        protected override string FormatGetByParentUrl(string parentId)
        {
            // Parent "9" gives EndpointUrl?projectId=9.
            return this.EndpointUrl + "?projectId=" + parentId;
        }

        public override Task<IEnumerable<ExperimentModel>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }

        public override Task<ExperimentModel> GetAsync(string accessToken, string id, TimeSpan timeout = default)
        {
            // A lookup by id is refused as well, so an experiment can only be found through its
            // project's list.
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }
    }
}
