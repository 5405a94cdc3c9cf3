using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class ImageRegion : IImageRegion
    {
        public Rectangle Bounds { get; private set; }

        /// <summary>
        /// Each area that is described by this region.
        /// Each entry in this list is a bounding rectangle for which there should be one corresponding Boolean mask.
        /// In the two-dimensional Boolean array a cell is set to true if the corresponding pixel
        /// is included within this region.
        /// </summary>
        public IEnumerable<RegionSegment> IncludedAreas { get; private set; }

        /// <summary>
        /// Each pixel position that is included in the region. See also IncludedAreas.
        /// </summary>
        public IEnumerable<Point> IncludedPixels
        {
            get
            {
                // Re-enumerated on every access; PixelCount walks every mask cell each time it is
                // read.
                return IncludedAreas.SelectMany(r => r.GetAllPoints());
            }
        }

        public int PixelCount => IncludedPixels.Count();

        public bool HasPixels => IncludedPixels.Any();

        public ImageRegion(Point coords)
        {
            Bounds = new Rectangle(coords, new Size(1, 1));
            // A one-pixel mask set to 255 marks the single pixel as included.
            var mask = new RegionSegment(Bounds, new byte[,,] { { { 255 } } });
            IncludedAreas = new[] { mask };
        }

        public ImageRegion(Rectangle rect)
        {
            Bounds = rect;

            byte[,,] mask = new byte[rect.Height, rect.Width, 1];
            mask.Fill(255);

            var segment = new RegionSegment(Bounds, mask);
            IncludedAreas = new[] { segment };
        }

        public ImageRegion(Rectangle bounds, IReadOnlyList<RegionSegment> includedAreas)
        {
            Bounds = bounds;
            IncludedAreas = includedAreas;
            for (var i = 0; i < includedAreas.Count; i++)
            {
                var includedArea = includedAreas[i];
                // Segments must not overlap, otherwise a pixel would be counted twice in
                // IncludedPixels; this check is O(n²) in the segment count.
                Trace.Assert(!includedAreas.Skip(i + 1).Any(secondArea => includedArea.IntersectsWith(secondArea)));
            }
        }

        public ImageRegion(IReadOnlyList<RegionSegment> includedAreas)
            : this(includedAreas.Any() ? includedAreas.Select(a => a.Bounds).Aggregate(Rectangle.Union) : Rectangle.Empty, includedAreas)
        {
        }

        // Creates an image data group from a set of unioned rectangles
        public ImageRegion(IReadOnlyList<Rectangle> includedRectangles)
            : this(includedRectangles.Aggregate(Rectangle.Union), includedRectangles.Select(r => new RegionSegment(r)).ToList())
        {
        }

        // Indicates if a particular position exists within the region
        public bool Includes(Point position) => IncludedAreas.Any(r => r.Bounds.Contains(position) && r[position.X - r.Location.X, position.Y - r.Location.Y] > 0);

        // Indicates if a particular rectangular area intersects the region
        public bool Intersects(Rectangle rectangle) => IncludedAreas.Any(r => r.Bounds.IntersectsWith(rectangle));

        public IImageRegion Translate(Size offset)
        {
            return new ImageRegion(new Rectangle(Bounds.Location + offset, Bounds.Size),
                IncludedAreas.Select(a => a.Translate(offset)).ToList());
        }

        // Produces a new grid result that has been clipped to the given bounds.
        public ImageRegion Intersect(Rectangle globalBounds)
        {
            List<RegionSegment> intersected = IncludedAreas.Select(a => a.Intersect(globalBounds)).ToList();
            // Bounds come only from segments that survived clipping, while the empty clipped
            // segments are still kept in the region.
            var segmentBounds = (from a in intersected where a.Width > 0 && a.Height > 0 select a.Bounds).ToList();

            return new ImageRegion(segmentBounds.Any() ? segmentBounds.Aggregate(Rectangle.Union) : new Rectangle(0, 0, 0, 0), intersected);
        }
    }
}
