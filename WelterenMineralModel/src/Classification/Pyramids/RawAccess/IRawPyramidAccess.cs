/*
 * Disposable contract for reading raw pixel values, tiles, histograms and subregions from a stored
 * image pyramid.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{
    public interface IRawPyramidAccess : System.IDisposable
    {
        /// <summary>
        /// Returns one 8-bit value at the given point.
        /// </summary>
        byte GetValueAtPoint(Point coordinate);

        IEnumerable<float> GetDataByTiles();

        /// <summary>
        /// Returns one tile as a bitmap, addressed by column, row and level.
        /// </summary>
        Bitmap GetTileData(int tileX, int tileY, int level);

        Histogram8Bit GetHistogram(IImageRegion points);
        IEnumerable<PyramidRegion> IterateInSubregions(IImageRegion region, int levelsFromBottom);
        int NumTiles();

        Size TileSize { get; }
    }
}
