/*
 * Holds one rectangular piece of an image region as a location, a size and a one-channel byte mask
 * indexed [y, x, 0], where any nonzero byte marks an included pixel. The indexer maps local (x, y)
 * into that array order, and GetAllPoints and Intersect read the mask through it. Translate and
 * Intersect return new segments and leave this one unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class RegionSegment : IContiguousPixelData<Byte>
    {
        public RegionSegment(Rectangle region, Byte[,,] mask)
        {
            CreateRegionSegment(region, mask);
        }

        public RegionSegment(Rectangle region)
        {
            // A full mask has every cell set to 255, so every pixel of the rectangle counts as
            // included.
            Byte[,,] mask = new Byte[region.Height, region.Width, 1];
            mask.Fill(255);
            CreateRegionSegment(region, mask);
        }

        private void CreateRegionSegment(Rectangle region, Byte[,,] mask)
        {
            // y should be Height, x should be Width, no validation of x and y
            Location = region.Location;
            Width = region.Width;
            Height = region.Height;

            // A null mask is replaced by a full one, so Pixels ends up set either way.
            if (mask == null)
            {
                mask = new Byte[Height, Width, 1];
                mask.Fill(255);
            }
            Pixels = mask;

            // Rows are packed without padding, so one row is Width cells long and the data starts
            // at offset zero.
            this.ScanlineStride = Width;
            TopLeftPixelOffset = 0;
        }

        public Byte this[int x, int y]
        {
            // The coordinates are local, with (0,0) at the top-left of Bounds, and they are
            // swapped to row-first order for the array.
            get { return (Pixels != null) ? Pixels[y, x, 0] : (Byte)0; }
            set
            {
                if (Pixels != null)
                {
                    Pixels[y, x, 0] = value;
                }
            }
        }

        public int ScanlineStride { get; private set; }
        public int TopLeftPixelOffset { get; private set; }
        public Byte[,,] Pixels { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public Point Location { get; private set; }

        public IEnumerable<Point> GetAllPoints()
        {
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Only nonzero cells are yielded, converted to image coordinates by adding
                    // Location.
                    if (this[x, y] > 0)
                    {
                        yield return new Point(this.Location.X + x, this.Location.Y + y);
                    }
                }
            }
        }

        public Rectangle Bounds
        {
            get { return new Rectangle(Location, new Size(Width, Height)); }
        }

        public bool IntersectsWith(RegionSegment other)
        {
            return Bounds.IntersectsWith(other.Bounds);
        }

        public RegionSegment Translate(Size offset)
        {
            // The new segment keeps a reference to this same mask array, so only its location
            // differs and a write through either indexer shows in both.
            return new RegionSegment(new Rectangle(this.Location + offset, new Size(Width, Height)), this.Pixels);
        }

        // Clips a given segment to the bounding rectangle and recalculates the mask pixels
        public RegionSegment Intersect(Rectangle rect)
        {
            Rectangle oldBounds = Bounds;
            var intersected = oldBounds;
            // Rectangle.Intersect leaves Empty when the rectangles do not overlap, which gives a
            // 0x0 mask. For example, bounds (10,10,4,4) clipped by (12,0,10,11) give (12,10,2,1),
            // and cell (0,0) copies this[2,0].
            intersected.Intersect(rect);
            var mask = new Byte[intersected.Height, intersected.Width, 1];
            for (int y = 0; y < intersected.Height; y++)
            {
                for (int x = 0; x < intersected.Width; x++)
                {
                    var pixelPosition = new Point(x + (intersected.X - oldBounds.X), y + (intersected.Y - oldBounds.Y));
                    mask[y, x, 0] = this[pixelPosition.X, pixelPosition.Y];
                }
            }
            return new RegionSegment(intersected, mask);
        }

        public void Dispose()
        {
        }
    }
}
