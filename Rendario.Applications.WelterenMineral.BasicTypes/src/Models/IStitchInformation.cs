/*
 * Declares the stitch layout lookups. Tiles are keyed by their Point tile id, positions and
 * rectangles are given in stitched-image pixels, and an image region can be requested for either a
 * measured point or a tile id with a represented region.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The layout that places a measurement's tiles into one stitched image.
    /// </summary>
    public interface IStitchInformation
    {
        Size StitchedImageSize { get; }

        Rectangle StitchedImageBounds { get; }

        Size AcquisitionTileSize { get; }

        IReadOnlyDictionary<Point, StitchInformation.ITile> TilesById { get; }

        StitchInformation.ITile GetTileContaining(Point globalPosition);

        List<StitchInformation.ITile> GetTilesIntersecting(Rectangle globalRectangle);

        IImageRegion GetImageRegion(MeasuredPoint measuredPoint);

        IImageRegion GetImageRegion(Point tileId, Rectangle representedRegion);
    }
}
