/*
 * Checks whether single pyramid tiles exist and loads them as 8-bit bitmaps.
 */
using System.Drawing;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{
    public interface IRawPyramidTileProvider
    {
        /// <summary>
        /// If the level is left null, the implementation chooses which level to use.
        /// </summary>
        bool TileExists(IPyramidInfo pyramidInfo, int tileX, int tileY, int? requestedLevel = null);
        Bitmap LoadBitmap8Bit(IPyramidInfo pyramidInfo, int tileX, int tileY, int? requestedLevel = null);
    }
}
