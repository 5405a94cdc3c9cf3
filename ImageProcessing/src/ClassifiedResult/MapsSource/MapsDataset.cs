/*
 * Loads a Maps measurement's grey-level pyramid into one byte array, then serves it through a
 * GridDataSet with the pyramid's own tile size, so tile ids, bounds and neighbours follow the
 * pyramid's tile grid. All reading happens in the constructor. Afterwards the pyramid access is
 * closed and only the array remains.
 */
using System.Drawing;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Types;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using WelterenMineralModel.Classification.Pyramids.RawAccess;

namespace ClassifiedResult.MapsSource
{
    /// <summary>
    /// The BSE image of a Maps measurement, read from its grey-level pyramid (full-resolution level), given as
    /// the pyramid's tiles.
    /// </summary>
    public class MapsDataset : IDataSet
    {
        private readonly GridDataSet _grid;

        public MapsDataset(string pyramidPath)
        {
            var pyramidInfo = new PyramidInfo(pyramidPath, GrayScalePyramid.GetPyramidParameters(pyramidPath));
            var size = pyramidInfo.OverallSize;
            var tileSize = pyramidInfo.TileSize;
            // The whole image is held at one byte per pixel, so 20000 by 20000 pixels take 400
            // million bytes.
            var pixels = new byte[size.Height, size.Width, 1];
            using (var access = new RawPyramidAccessFactory(new RawPyramidTileProvider()).Create(pyramidInfo))
            {
                // The loop runs while a tile still starts inside the image, which gives the
                // rounded-up tile count: height 1000 with tile height 256 reads rows 0 to 3.
                for (var row = 0; row * tileSize.Height < size.Height; row++)
                {
                    for (var column = 0; column * tileSize.Width < size.Width; column++)
                    {
                        // Every tile is read from level Levels - 1 and placed at its grid position
                        // in the full array.
                        CopyTile(access.GetTileData(column, row, pyramidInfo.Levels - 1), new Point(column * tileSize.Width, row * tileSize.Height), pixels);
                    }
                }
            }

            _grid = new GridDataSet(pixels, tileSize.Width, tileSize.Height);
        }

        public ITileProvider TileProvider => _grid.TileProvider;

        public int Width => _grid.Width;

        public int Height => _grid.Height;

        /// <summary>
        /// A missing tile leaves its pixels 0 (background).
        /// </summary>
        private static void CopyTile(Bitmap tile, Point origin, byte[,,] pixels)
        {
            if (tile == null)
            {
                return;
            }

            // The bitmap is disposed here, so CopyTile takes ownership of the tile it is given.
            using (tile)
            using (var locked = LockedBitmap.CreateReadonly(tile))
            {
                // Both loops stop at the image edge, so a bitmap that reaches past the last row or
                // column is clipped rather than written out of range.
                for (var y = 0; y < locked.Height && origin.Y + y < pixels.GetLength(0); y++)
                {
                    for (var x = 0; x < locked.Width && origin.X + x < pixels.GetLength(1); x++)
                    {
                        pixels[origin.Y + y, origin.X + x, 0] = locked.GetPixelIndex(locked.PixelOffset(x, y));
                    }
                }
            }
        }
    }
}
