/*
 * Offline thumbnail service that answers only from its seeded in-memory list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPThumbnails : OfflineDMPEntities<ThumbnailModel>, IDMPThumbnails
    {
        public OfflineDMPThumbnails(IEnumerable<ThumbnailModel> entities) : base(entities)
        {
        }
    }
}
