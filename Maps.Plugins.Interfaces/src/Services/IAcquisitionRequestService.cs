using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// This is an internal service only intended to be used to communicate through the MAPS core Application. 
    /// It is not meant to be used by any plugin. 
    /// For all needs of plugins to request acquisitions in the Maps application please @see<see cref="IAcquisitionQueueService"/>
    /// </summary>
    public interface IAcquisitionRequestService
    {
        /// <summary>
        /// Request Acquisitions of layers identified by their guids by showing the run acquisition window.
        /// </summary>
        /// <param name="tileSetLayerGuids">guids of the layers to acquire </param>
        void RequestAcquisition(IEnumerable<Guid> tileSetLayerGuids);

        /// <summary>
        /// Request tiles of the layers identified by guids to be queued.
        /// </summary>
        /// <param name="tileSetLayerGuids"></param>
        /// <remarks>
        /// Unlike <see cref="IAcquisitionQueueService.QueueTiles(IEnumerable{Guid})"/> this method takes layer ids instead of irises directly.
        /// </remarks>
        void RequestQueue(IEnumerable< Guid> tileSetLayerGuids);

        /// <summary>
        /// Removes tiles from the qeue.
        /// </summary>
        /// <param name="tileSetLayerGuids"></param>
        /// <remarks>
        /// Unlike <see cref="IAcquisitionQueueService.DequeueTiles(IEnumerable{Guid})"/> this method takes layer ids instead of irises directly.
        /// </remarks>
        void RequestDequeue( IEnumerable<Guid> tileSetLayerGuids);
    }
}
