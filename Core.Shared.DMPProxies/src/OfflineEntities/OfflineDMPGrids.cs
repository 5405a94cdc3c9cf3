/*
 * Offline grid service that answers only from its seeded in-memory list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPGrids : OfflineDMPEntities<GridModel>, IDMPGrids
    {
        public OfflineDMPGrids(IEnumerable<GridModel> entities) : base(entities)
        {
        }
    }
}
