/*
 * Offline file service that answers only from its seeded in-memory list.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPFiles : OfflineDMPEntities<FileModel>, IDMPFiles
    {
        public OfflineDMPFiles(IEnumerable<FileModel> entities) : base(entities)
        {
        }
    }
}
