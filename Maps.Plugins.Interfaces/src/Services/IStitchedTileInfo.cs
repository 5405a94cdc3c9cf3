/*
 * Describes where a tile, addressed by row and column, landed in the stitched image, and that
 * image's size.
 */
using System.Drawing;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IStitchedTileInfo
    {
        int Row { get; }
        int Column { get; }
        PointF StitchedPosition { get; }
        Size ImageSize { get; }
    }
}
