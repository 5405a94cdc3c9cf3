/*
 * Offline step service backed by the shared in-memory entity list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPSteps : OfflineDMPEntities<StepModel>, IDMPSteps
    {
        public OfflineDMPSteps(IEnumerable<StepModel> entities) : base(entities)
        {
        }
    }
}
