/*
 * Tracks the selection in two levels: selected layers and tiles, and the current layer and tiles.
 * Each list has its own change event. Tiles are selected one at a time or in bulk, with an append
 * flag that adds to the existing selection or replaces it, and SelectParentLayer returns the group
 * it selects.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Delegate that receives a layer group.
    /// </summary>
    public delegate void LayerGroupCallback(ILayerGroup newLayer);
    public interface ISelectionService
    {
        IList<ILayer> SelectedLayers { get; }
        IList<ITile> SelectedTiles { get; }
        ILayer CurrentLayer { get; }
        IList<ITile> CurrentTiles { get; }

        event EventHandler CurrentLayerChanged;
        event EventHandler CurrentTilesChanged;
        event EventHandler SelectedLayersChanged;
        event EventHandler SelectedTilesChanged;

        void SelectLayer(ILayer layer);
        ILayerGroup SelectParentLayer(ILayer layer);
        void SelectTile(ITile tile, bool append);
        void SelectTiles(IEnumerable<ITile> tiles, bool append);
        void ClearSelectedTiles();
    }
}
