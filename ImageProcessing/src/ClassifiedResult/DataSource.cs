using System;
using System.Collections.Generic;
using System.Drawing;
using ClassifiedResult.Id;
using ClassifiedResult.Types;

namespace ClassifiedResult.Interface.DataSource
{
    /// <summary>
    /// One tile of BSE pixels, indexed [row, column, 0].
    /// </summary>
    public interface ITile : IDisposable
    {
        TileId TileId { get; }

        int Width { get; }

        int Height { get; }

        /// <summary>
        /// The tile's place in measurement coordinates.
        /// </summary>
        Rectangle Bounds { get; }

        byte[,,] Pixels { get; }
    }

    /// <summary>
    /// Gives the tiles of a data set, their neighbours, and the mapping between tile and measurement coordinates.
    /// </summary>
    public interface ITileProvider
    {
        IEnumerable<ITile> Tiles { get; }

        int TileWidth { get; }

        int TileHeight { get; }

        /// <summary>
        /// The tile across the given edge, or null at the border of the data set.
        /// </summary>
        TileId? GetNeighbour(TileId tileId, PixelEdge direction);

        IEnumerable<Point> TransformTileCoordinatesToMeasurementCoordinates(TileId tileId, IEnumerable<Point> tileCoordinates);

        IEnumerable<Point> TransformMeasurementCoordinatesToTileCoordinates(TileId tileId, IEnumerable<Point> measurementCoordinates);
    }

    /// <summary>
    /// A measurement's image, given as tiles.
    /// </summary>
    public interface IDataSet
    {
        ITileProvider TileProvider { get; }

        int Width { get; }

        int Height { get; }
    }
}
