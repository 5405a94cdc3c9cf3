/*
 * Project proxy in which the full list and lookups by id use the base GET calls. The child query
 * is refused because a project has no parent.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPProjects : DMPEntityBase<ProjectModel>, IDMPProjects
    {
        public DMPProjects(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        public override Task<IEnumerable<ProjectModel>> GetByParentAsync(string accessToken, string parentId, TimeSpan timeout = default)
        {
            // Throws before any request is made, whatever parentId is given.
            throw new NotSupportedException("A project does not have a parent.");
        }
    }
}
