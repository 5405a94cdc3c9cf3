/*
 * Offline workflow service that answers only from its seeded in-memory list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPWorkflows : OfflineDMPEntities<WorkflowModel>, IDMPWorkflows
    {
        public OfflineDMPWorkflows(IEnumerable<WorkflowModel> entities) : base(entities)
        {
        }
    }
}
