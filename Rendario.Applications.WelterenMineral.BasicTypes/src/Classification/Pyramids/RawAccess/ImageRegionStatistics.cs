/*
 * Holds statistics for an image region: a brightest dominant pixel value and a BSE histogram.
 * Combine merges several regions into one by taking the largest pixel value and adding all their
 * histograms into a single new histogram.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess
{
    public class ImageRegionStatistics
    {
        public ImageRegionStatistics(double brightestDominantPixel, Histogram8Bit bseHistogram)
        {
            BrightestDominantPixel = brightestDominantPixel;
            BseHistogram = bseHistogram;
        }
        public double BrightestDominantPixel { get; set; }
        public Histogram8Bit BseHistogram { get; }

        /// <summary>
        /// An empty group gives -1 and a null histogram. For pixel values 0.3 and 0.7 the result is
        /// 0.7. The first histogram seeds a new Histogram8Bit, so the later AddFrom calls act on
        /// that new object and not on any input region's histogram.
        /// </summary>
        public static ImageRegionStatistics Combine(IEnumerable<ImageRegionStatistics> group)
        {
            double brightestDominantPixel = -1;
         
            Histogram8Bit bseHistogram = null;
           
            foreach (ImageRegionStatistics rOther in group)
            {
                brightestDominantPixel = Math.Max(brightestDominantPixel, rOther.BrightestDominantPixel);

                if (bseHistogram == null)
                {
                    bseHistogram = new Histogram8Bit(rOther.BseHistogram);
                }
                else
                {
                    bseHistogram.AddFrom(rOther.BseHistogram, 1d);
                }
            }

            return new ImageRegionStatistics(brightestDominantPixel, bseHistogram);
        }
    }
}
