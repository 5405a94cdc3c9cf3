/*
 * Serves one in-memory greyscale image as a grid of tiles. The constructor counts columns and rows
 * by rounding up. GetBounds turns a row-major tile id into a rectangle clipped to the image, and
 * tile creation and both coordinate transforms build on that rectangle. Tiles are copied out only
 * when Tiles is enumerated, so each enumeration makes fresh copies and the source array is never
 * handed out.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ClassifiedResult.Id;
using ClassifiedResult.Interface.DataSource;

namespace ClassifiedResult.Types
{
    /// <summary>
    /// A data set held as one greyscale image [row, column, 0], cut into a grid of equal tiles (the last row and
    /// column may be smaller). Tile ids run row by row from 0.
    /// </summary>
    public class GridDataSet : IDataSet, ITileProvider
    {
        private readonly byte[,,] _pixels;
        private readonly int _columns;
        private readonly int _rows;

        public GridDataSet(byte[,,] pixels, int tileWidth, int tileHeight)
        {
            _pixels = pixels;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            // Ceiling division gives a partial tile at the edge its own column: width 1000 with
            // tiles of 256 gives (1000 + 255) / 256 = 4 columns. A tile size of 0 throws here.
            _columns = (Width + tileWidth - 1) / tileWidth;
            _rows = (Height + tileHeight - 1) / tileHeight;
        }

        public ITileProvider TileProvider => this;

        /// <summary>
        /// Dimension 1 is the column count because pixels are indexed [row, column, 0].
        /// </summary>
        public int Width => _pixels.GetLength(1);

        public int Height => _pixels.GetLength(0);

        public int TileWidth { get; }

        public int TileHeight { get; }

        /// <summary>
        /// Each tile is cut out of the image when it is reached.
        /// </summary>
        public IEnumerable<ITile> Tiles => Enumerable.Range(0, _columns * _rows).Select(i => (ITile)CreateTile(new TileId((uint)i)));

        public TileId? GetNeighbour(TileId tileId, PixelEdge direction)
        {
            // Id 5 with 4 columns is column 1, row 1. The left edge moves it to column 0 and gives
            // id 4, while the same step from column 0 leaves the grid and yields null.
            var column = (int)tileId.Value % _columns + direction.Delta().X;
            var row = (int)tileId.Value / _columns + direction.Delta().Y;
            if (column < 0 || row < 0 || column >= _columns || row >= _rows)
            {
                return null;
            }

            return new TileId((uint)(row * _columns + column));
        }

        public IEnumerable<Point> TransformTileCoordinatesToMeasurementCoordinates(TileId tileId, IEnumerable<Point> tileCoordinates)
        {
            var origin = GetBounds(tileId).Location;
            return tileCoordinates.Select(p => new Point(p.X + origin.X, p.Y + origin.Y));
        }

        public IEnumerable<Point> TransformMeasurementCoordinatesToTileCoordinates(TileId tileId, IEnumerable<Point> measurementCoordinates)
        {
            var origin = GetBounds(tileId).Location;
            return measurementCoordinates.Select(p => new Point(p.X - origin.X, p.Y - origin.Y));
        }

        private Rectangle GetBounds(TileId tileId)
        {
            // Tile 3 of 4 columns with width 256 starts at x = 768; the intersection cuts its
            // width from 256 to 232 when the image is 1000 wide.
            var left = (int)tileId.Value % _columns * TileWidth;
            var top = (int)tileId.Value / _columns * TileHeight;
            return Rectangle.Intersect(new Rectangle(left, top, TileWidth, TileHeight), new Rectangle(0, 0, Width, Height));
        }

        private GridTile CreateTile(TileId tileId)
        {
            var bounds = GetBounds(tileId);
            // The tile gets its own copy of its pixels, so changing a tile's array leaves the
            // image and other tiles untouched.
            var pixels = new byte[bounds.Height, bounds.Width, 1];
            for (var y = 0; y < bounds.Height; y++)
            {
                for (var x = 0; x < bounds.Width; x++)
                {
                    pixels[y, x, 0] = _pixels[bounds.Top + y, bounds.Left + x, 0];
                }
            }

            return new GridTile(tileId, bounds, pixels);
        }

        private class GridTile : ITile
        {
            public GridTile(TileId tileId, Rectangle bounds, byte[,,] pixels)
            {
                TileId = tileId;
                Bounds = bounds;
                Pixels = pixels;
            }

            public TileId TileId { get; }

            public int Width => Bounds.Width;

            public int Height => Bounds.Height;

            public Rectangle Bounds { get; }

            public byte[,,] Pixels { get; private set; }

            public void Dispose()
            {
                // Dispose only drops the reference to the copy, so Pixels is null afterwards.
                Pixels = null;
            }
        }
    }
}
