using System;
using System.Drawing;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// This is an internal service only intended to be used to communicate through the MAPS core Application. 
    /// It is not meant to be used by any plugin.
    /// </summary>
    public interface ILayerTileLockService
    {
        /// <summary>
        /// Gets the lock a tile is associated with
        /// </summary>
        /// <param name="layerId">The container the tile is in</param>
        /// <param name="tileXY">The 2d coordinates of the tile in the layer</param>
        /// <returns></returns>
        ILock this[Guid layerId, Point tileXY] { get; }
    }
}
