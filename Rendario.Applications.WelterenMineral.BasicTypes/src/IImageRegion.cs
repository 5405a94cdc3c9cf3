using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Interface for describing an image region for a segment of an image.
    /// </summary>
    public interface IImageRegion
    {
        /// <summary>
        /// Gets the regions rectangular bounds in image pixel coordinates.
        /// </summary>
        Rectangle Bounds { get; }

        /// <summary>
        /// Gets a sequence of image pixel coordinates that are part of the image.
        /// </summary>
        IEnumerable<Point> IncludedPixels { get; }

        /// <summary>
        /// Gets the list of areas within this region, as <see cref="RegionSegment"/>s.
        /// </summary>
        IEnumerable<RegionSegment> IncludedAreas { get; }

        /// <summary>
        /// True when at least one pixel is included in the region.
        /// </summary>
        bool HasPixels { get; }

        /// <summary>
        /// Checks if a specific pixel position is included in the region.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns>True, if the pixel position is in the region.</returns>
        bool Includes(Point position);

        /// <summary>
        /// True when any part of this region overlaps the rectangle.
        /// </summary>
        bool Intersects(Rectangle rectangle);

        /// <summary>
        /// Returns the region moved by offset; this region itself is left unchanged.
        /// </summary>
        IImageRegion Translate(Size offset);

        /// <summary>
        /// Intersects a image region with another one.
        /// </summary>
        /// <param name="globalBounds">The region to intersect with.</param>
        /// <returns>An image region of the intersected area.</returns>
        ImageRegion Intersect(Rectangle globalBounds);

        /// <summary>
        /// Gets the number of pixels in this region.
        /// </summary>
        int PixelCount { get; }
    }
}
