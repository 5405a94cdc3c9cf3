/*
 * Groups tile layers into sync collections identified by Guid. Synchronizers register themselves
 * here, and layers can be added to an existing collection.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ITileLayerCollectionSyncService
    {
        Guid SyncLayers(List<ITileLayer> layersToSync);
        void AddLayerToSyncCollection(Guid syncCollection, ITileLayer layer);
        void RegisterLayerCollectionSynchronizer(ITileLayerCollectionSynchronizer synchronizer);
    }
}
