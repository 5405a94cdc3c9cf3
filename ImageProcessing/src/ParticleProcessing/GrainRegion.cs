/*
 * Keeps a grain as a binary mask, where 255 marks grain pixels, together with its global bounds
 * and sizes in microns. Merge first grows the bounds and pixel array to the union of the two
 * grains, then copies the other grain's 255 pixels into place, changing this instance. IsSameGrain
 * compares bounds and then every pixel. Pixels are stored row-major as [y, x, 0], while the
 * indexer takes (x, y) relative to Bounds.
 */
using System;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace ImageProcessing.ParticleProcessing
{
    public class GrainRegion : IGrainRegion
    {
        /// <summary>
        /// grainMask should measure boundary.Height by boundary.Width by 1. The micron values are
        /// stored as given and are not updated by Merge.
        /// </summary>
        public GrainRegion(Rectangle boundary, byte[,,] grainMask, double widthInMicrons, double heightInMicrons, double areaInMicrons)
        {
            this.Pixels = grainMask;
            this.Bounds = boundary;
            this.ScanlineStride = boundary.Width;
            this.TopLeftPixelOffset = 0;

            this.Width = boundary.Width;
            this.Height = boundary.Height;
            this.WidthInMicrons = widthInMicrons;
            this.HeightInMicrons = heightInMicrons;
            this.AreaInMicrons = areaInMicrons;
        }

        public byte this[int x, int y]
        {
            get
            {
                return Pixels[y, x, 0];
            }

            set
            {
                this.Pixels[y, x, 0] = value;
            }
        }

        public double WidthInMicrons
        {
            get;
        }

        public double HeightInMicrons
        {
            get;
        }

        public double AreaInMicrons
        {
            get;
        }

        public Rectangle Bounds { get; private set; }

        public Point GlobalTopLeftPosition { get; private set; }

        public int ScanlineStride { get; private set; }

        public int TopLeftPixelOffset { get; private set; }

        public byte[,,] Pixels { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>
        /// Only 255 pixels are copied, so the result is the union of both masks and none of this
        /// grain's pixels are cleared. Example: this (10,10,5,5) merged with (8,12,4,4) becomes
        /// (8,10,7,6), and the other grain's pixels land at an offset of (0,2).
        /// </summary>
        public void Merge(GrainRegion grainToMerge)
        {
            this.ExpandBoundsAndPixels(grainToMerge);

            var xCoord = grainToMerge.Bounds.Left;
            var yCoord = grainToMerge.Bounds.Top;

            var left = this.Bounds.Left;
            var top = this.Bounds.Top;

            var offsetLeft = xCoord - left;
            var offsetTop = yCoord - top;

            for (var x = 0; x < grainToMerge.Bounds.Width; x++)
            {
                for (var y = 0; y < grainToMerge.Bounds.Height; y++)
                {
                    if (!this.IsPixelPartOfGrain(grainToMerge, x, y))
                    {
                        continue;
                    }

                    var adjustedX = x + offsetLeft;
                    var adjustedY = y + offsetTop;

                    this.SetPixelAsPartOfGrain(adjustedX, adjustedY);
                }
            }
        }

        private bool IsPixelPartOfGrain(GrainRegion grainRegion, int x, int y)
        {
            return grainRegion[x, y] == 255;
        }

        private void SetPixelAsPartOfGrain(int x, int y)
        {
            this[x, y] = 255;
        }

        /// <summary>
        /// left and top are how far the new origin moves out. right and bottom are total growth in
        /// width and height, each including left or top. For this (10,10,5,5) and other (8,12,4,4),
        /// the deltas are (-2,2,-3,1), giving left 2, top 0, right 2 and bottom 1.
        /// </summary>
        private void ExpandBoundsAndPixels(GrainRegion mergingGrain)
        {
            var deltaLeft = mergingGrain.Bounds.Left - this.Bounds.Left;
            var deltaTop = mergingGrain.Bounds.Top - this.Bounds.Top;
            var deltaRight = mergingGrain.Bounds.Right - this.Bounds.Right;
            var deltaBottom = mergingGrain.Bounds.Bottom - this.Bounds.Bottom;

            var canExpandLeft = deltaLeft < 0;
            var canExpandTop = deltaTop < 0;
            var canExpandRight = deltaRight > 0;
            var canExpandBottom = deltaBottom > 0;

            // When the other grain already lies inside these bounds, the array is kept and the
            // pixels are copied straight in.
            if (!canExpandLeft && !canExpandTop && !canExpandRight && !canExpandBottom)
            {
                return;
            }

            var left = canExpandLeft ? Math.Abs(deltaLeft) : 0;
            var top = canExpandTop ? Math.Abs(deltaTop) : 0;

            var right = canExpandRight ? left + deltaRight : left;
            var bottom = canExpandBottom ? top + deltaBottom : top;

            var expandedLeft = this.Bounds.Left - left;
            var expandedTop = this.Bounds.Top - top;
            var expandedWidth = this.Bounds.Width + right;
            var expandedHeight = this.Bounds.Height + bottom;

            var newBounds = new Rectangle(expandedLeft, expandedTop, expandedWidth, expandedHeight);

            var newPixels = new byte[newBounds.Height, newBounds.Width, 1];

            for (var x = 0; x < newBounds.Width; x++)
            {
                for (var y = 0; y < newBounds.Height; y++)
                {
                    newPixels[y, x, 0] = 0;
                }
            }

            // Old pixels are shifted by (left, top) so they keep their global positions in the
            // larger frame.
            for (var x = 0; x < this.Bounds.Width; x++)
            {
                for (var y = 0; y < this.Bounds.Height; y++)
                {
                    var pixel = this.Pixels[y, x, 0];

                    var adjustedX = x + left;
                    var adjustedY = y + top;

                    newPixels[adjustedY, adjustedX, 0] = pixel;
                }
            }

            this.Bounds = newBounds;
            this.Width = newBounds.Width;
            this.Height = newBounds.Height;
            this.Pixels = newPixels;
        }

        /// <summary>
        /// Needs identical bounds before comparing pixels, and the micron values are not compared.
        /// </summary>
        public bool IsSameGrain(GrainRegion otherGrain)
        {
            if (!otherGrain.Bounds.Equals(this.Bounds))
            {
                return false;
            }

            for (var x = 0; x < this.Width; x++)
            {
                for (var y = 0; y < this.Height; y++)
                {
                    if (this[x, y] != otherGrain[x, y])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void Dispose()
        {

        }
    }
}
