/*
 * Offline project service that answers only from its seeded in-memory list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPProjects : OfflineDMPEntities<ProjectModel>, IDMPProjects
    {
        public OfflineDMPProjects(IEnumerable<ProjectModel> entities) : base(entities)
        {
        }
    }
}
