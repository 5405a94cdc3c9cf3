/*
 * Computes, for a rectangle of a classified image, a histogram of BSE brightness for each mineral
 * phase plus one for pixels with no phase. Each mineral pyramid is read at a coarser level and
 * zipped by position with the BSE pyramid read at full resolution. This pairs every mineral pixel
 * with the square block of BSE pixels it covers. That block is added to each phase whose pixel is
 * nonzero, weighted by the pixel's value, or to Unmeasured if no phase is present. The result also
 * records each phase's brightest BSE value where that phase is dominant.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{
    public class ImageStatisticsCalculator
    {
        /// <summary>
        /// Keyed by phase. Entries with a null pyramid are skipped when reading, but they still
        /// receive an empty histogram in the result.
        /// </summary>
        private readonly Dictionary<SolidSolutionCompositionalRangeId, IRawPyramidAccess> _mineralPyramids;
        private readonly IRawPyramidAccess _bsePyramid;

        public ImageStatisticsCalculator(Dictionary<SolidSolutionCompositionalRangeId, IRawPyramidAccess> mineralPyramids,
            IRawPyramidAccess bsePyramid)
        {
            _mineralPyramids = mineralPyramids;
            _bsePyramid = bsePyramid;
        }
        /// <summary>
        /// Assumes image been classified and normalized, such that all colored pixels are tied to some phase
        /// and all phases have the same index.
        /// </summary>
        /// <param name="rect">region in relative coordinates</param>
        /// <param name="levelsFromBottom">how deep the rectangle is within pyramid</param>
        public Dictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetStatisticsForRegion(
            Rectangle rect, int levelsFromBottom,
            IProgressDisplay progress, CancellationToken cancellationToken)
        {
            // Each level up halves the resolution. At levelsFromBottom = 2, scaleFactor is 4, so
            // one mineral pixel covers a 4×4 block of BSE pixels.
            int scaleFactor = (int)Math.Pow(2, levelsFromBottom);

            // Integer division truncates: a rect of 0,0,1030,512 at scaleFactor 4 becomes
            // 0,0,257,128.
            var scaledRegion = new ImageRegion(new Rectangle(rect.Left / scaleFactor,
                rect.Top / scaleFactor,
                rect.Width / scaleFactor,
                rect.Height / scaleFactor));

            var mineralSubregions = _mineralPyramids
                .Where(p => p.Value != null)
                .Select(p => p.Value.IterateInSubregions(scaledRegion, levelsFromBottom)
                    .Select(t => new { VariationId = p.Key, Tile = t }))
                .ZipMultiple();

            // IterateInSubregions scales each mineral region back up and walks root-level tiles.
            // Both sequences therefore yield one element per root tile in the same order, and Zip
            // pairs them by that position, stopping at the shorter one.
            var subregions = _bsePyramid.IterateInSubregions(new ImageRegion(rect), 0).Zip(mineralSubregions,
                (Bse, Minerals) => new
                {
                    Bse = Bse,
                    Minerals = Minerals
                })
                ;

            var tileSize = new Size(scaleFactor, scaleFactor);

            // Progress compares the number of BSE pixels covered so far against the rect's area.
            double measuredArea = (double)rect.Width * rect.Height;

            int vectorized = scaleFactor * scaleFactor;
            long measured = 0;

            // helper histograms to calculate each mineral brightness and histogram
            Dictionary<SolidSolutionCompositionalRangeId, Histogram8Bit> brightnessDict = _mineralPyramids
                .ToDictionary(x => x.Key, x => new Histogram8Bit());

            // helper variable to determine each mineral's brightest dominant pixel
            Dictionary<SolidSolutionCompositionalRangeId, int> brightestDominantDict = _mineralPyramids
                .ToDictionary(x => x.Key, x => -1);

            brightnessDict[SolidSolutionCompositionalRangeId.Unmeasured] = new Histogram8Bit();

            foreach (var subregion in subregions)
            {
                // Materialized because the list is scanned once to pick a tile to iterate, and
                // again for every point.
                var encompassingMinerals = subregion.Minerals.ToList();

                // Points come from the first usable mineral tile, and the other phases are read at
                // the same tile-relative position. This relies on every phase's tile sharing one
                // layout. When no phase has a tile here, the BSE block is skipped and does not
                // count toward progress.
                var pyramidRegion = encompassingMinerals
                    .Where(mr => mr != null && mr.Tile != null && mr.Tile.IterPoints() != null)
                    .Select(o => o.Tile).FirstOrDefault();
                if (pyramidRegion == null)
                {
                    continue;
                }

                foreach (PyramidRegion.PointIterator point in pyramidRegion.IterPoints())
                {
                    measured += vectorized;
                    Point pointRelativeToBse = ConvertLowResPointToHighResPoint(point.PointRelativeToTile, scaleFactor);

                    var bseBrightnessHistogram = RawPyramidAccess.GetHistogram(subregion.Bse.TileData, new Rectangle(pointRelativeToBse, tileSize));

                    bool encountered = false;

                    foreach (var mineralRegion in encompassingMinerals)
                    {
                        if (mineralRegion == null || mineralRegion.Tile == null || mineralRegion.Tile.TileData == null)
                        {
                            continue;
                        }
                        var val = RawPyramidAccess.GetIndexedPixel(mineralRegion.Tile.TileData, point.PointRelativeToTile);
                        // Zero means the phase is absent at this pixel, so it contributes nothing.
                        if (val <= 0)
                        {
                            continue;
                        }
                        encountered = true;
                        // The BSE block is added to this phase's histogram, scaled by the weight.
                        double weight = val / 255.0;  // calculate weight by brightness level, e.g. 10/255 = 0.039, 255/255 = 1
                        brightnessDict[mineralRegion.VariationId].AddFrom(bseBrightnessHistogram, weight);

                        // Above 127, more than half of full scale, the phase counts as dominant at
                        // this pixel.
                        if (val > 127)
                        {
                            var brightestPresent = bseBrightnessHistogram.HighestPresent();
                            if (brightestPresent != null)
                            {
                                // track the brightest pixel where this phase is dominant
                                brightestDominantDict[mineralRegion.VariationId] = Math.Max(brightestDominantDict[mineralRegion.VariationId], brightestPresent.Value);
                            }
                        }
                        
                    }

                    // A pixel with no phase goes to Unmeasured at full weight.
                    if (!encountered)
                    {
                        brightnessDict[SolidSolutionCompositionalRangeId.Unmeasured].AddFrom(bseBrightnessHistogram, 1.0);
                    }

                    // Checked once per mineral pixel; cancelling discards all partial statistics
                    // by returning null.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }
                }
                progress.UpdateProgress(Math.Min(100.0, measured / measuredArea * 100));
            }

            // Phases that were never dominant keep -1. Unmeasured has no entry in
            // brightestDominantDict, so GetOrDefault gives it 0. Each histogram is copied into the
            // result.
            return brightnessDict.ToDictionary(
                x => x.Key,
                x => new ImageRegionStatistics(brightestDominantDict.GetOrDefault(x.Key, 0), new Histogram8Bit(x.Value)));
        }

        /// <summary>
        /// Maps a point inside a reading-level tile to the origin of its block inside the matching
        /// root-level BSE tile. With 256-pixel tiles and a ratio of 4, point (70, 10) becomes (280
        /// % 256, 40) = (24, 40), because 280 falls in the second root tile of that reading tile.
        /// </summary>
        private Point ConvertLowResPointToHighResPoint(Point lowResPoint, int bseRatio)
        {
            Size tileSize = _bsePyramid.TileSize;
            return new Point(lowResPoint.X * bseRatio % tileSize.Width, lowResPoint.Y * bseRatio % tileSize.Height);
        }
    }
}
