/*
 * Event-argument and result types of the host's services. The layer and project arguments carry
 * the object an event is about, set once in the constructor and read-only afterwards. A viewer
 * pick result nests one entry per layer, each listing the tiles hit at a position and the
 * normalized place inside each tile. Several argument and parameter types hold no data and serve
 * only as distinct types.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
    }

    public class ProjectEventArgs : EventArgs
    {
        public ProjectEventArgs(IProject project)
        {
            Project = project;
        }

        public IProject Project { get; }
    }

    public class TileLayerEventArgs : EventArgs
    {
    }

    public class TileLayerPlaneEventArgs : EventArgs
    {
    }

    public class TileLayerResizedEventArgs : EventArgs
    {
    }

    public class TileLayerChangeEventArgs : EventArgs
    {
    }

    public class TileAcquisitionFinishedEventArgs : EventArgs
    {
    }

    public class ApplicationSequenceEventArgs : EventArgs
    {
    }

    public class ApplicationDataEventArgs : EventArgs
    {
    }

    public class AreaSelectionMadeEventArgs : EventArgs
    {
    }

    public class TileLayerCreationParameters
    {
    }

    public class ImageGroupDescriptor
    {
    }

    /// <summary>
    /// A position on the viewer, in stage metres.
    /// </summary>
    public class ViewerPosition
    {
        public ViewerPosition(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// What lies under a viewer position, one entry per layer, topmost first.
    /// </summary>
    public class ViewerPickResults
    {
        /// <summary>
        /// Starts empty and is get-only, so callers add ViewerPickLayer entries to this list rather
        /// than assign a new one.
        /// </summary>
        public List<ViewerPickLayer> Layers { get; } = new List<ViewerPickLayer>();
    }

    public class ViewerPickLayer
    {
        public ViewerPickLayer(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; }
        /// <summary>
        /// Also starts empty and get-only, so the tiles picked on this layer are appended here.
        /// </summary>
        public List<ViewerPickTile> Tiles { get; } = new List<ViewerPickTile>();
    }

    /// <summary>
    /// A picked tile and where in it (0..1 across and down) the position lies.
    /// </summary>
    public class ViewerPickTile
    {
        /// <summary>
        /// Row and column pick the tile. The normalized values run 0..1 across and down, so 0.5 and
        /// 0.5 mark the tile's centre and 0 and 0 its top-left corner.
        /// </summary>
        public ViewerPickTile(int row, int column, double normalizedXPosInTile, double normalizedYPosInTile)
        {
            Row = row;
            Column = column;
            NormalizedXPosInTile = normalizedXPosInTile;
            NormalizedYPosInTile = normalizedYPosInTile;
        }

        public int Row { get; }
        public int Column { get; }
        public double NormalizedXPosInTile { get; }
        public double NormalizedYPosInTile { get; }
    }
}
