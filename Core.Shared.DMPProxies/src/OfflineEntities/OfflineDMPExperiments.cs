/*
 * Offline experiment service backed by the shared in-memory entity list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPExperiments : OfflineDMPEntities<ExperimentModel>, IDMPExperiments
    {
        public OfflineDMPExperiments(IEnumerable<ExperimentModel> entities) : base(entities)
        {
        }
    }
}
