using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// CreateTileLayer and CreateCopyOfTileLayer rely on the handlers registered below, each keyed
    /// by plugin Guid.
    /// </summary>
    public interface ITileLayerCreationService
    {
        ITileLayer CreateTileLayer(TileLayerCreationParameters parameters);
        ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer layerToCopy);

        /// <summary>
        /// Register a plugin's ability to create a tile layer with the Tile Layer Creation Service.
        /// </summary>
        /// <param name="pluginGuid">Guid of plugin that is registering</param>
        /// <param name="createTileLayerCall">Method to call to register for tile layer creation within this plugin</param>
        void RegisterTileCreateHandler(Guid pluginGuid, Func<TileLayerCreationParameters, ITileLayer> createTileLayerCall);

        /// <summary>
        /// Register a plugin's ability to copy a tile layer with the Tile Layer Creation Service.
        /// </summary>
        /// <param name="pluginGuid">Guid of plugin that is registering</param>
        /// <param name="copyTileLayerCall">Method to call to register for copying tile layers within this plugin.</param>
        void RegisterTileCopyHandler(Guid pluginGuid, Func<TileCopyParameters, ITileLayer, ITileLayer> copyTileLayerCall);
    }
}
