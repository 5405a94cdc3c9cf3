/*
 * Accumulates per-mineral statistics from image regions into three results: a bulk area total per
 * mineral, an aggregated BSE histogram per mineral, and a brightness value per mineral. Each
 * AddFromRegion call walks one region's statistics and feeds every measured mineral into all
 * three, so repeated calls sum areas and histograms across regions.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using WelterenMineralModel.SampleProperties;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace WelterenMineralModel.Reporting
{
    public class RegionBulkMineralArea : BulkMineralArea, ICalculationOnPixelData<SolidSolutionCompositionalRangeId>
    {
        private readonly IMineralDatabase _mineralDatabase;

        /// <summary>
        /// Keyed by mineral id; TryAdd keeps the first value stored for each mineral, so later
        /// regions never replace it, even with a brighter pixel.
        /// </summary>
        public ConcurrentDictionary<SolidSolutionCompositionalRangeId, int> DominantMineralBrightness { get; } = new ConcurrentDictionary<SolidSolutionCompositionalRangeId, int>();

        private readonly HistogramAggregator<SolidSolutionCompositionalRangeId> _bseHistograms = new HistogramAggregator<SolidSolutionCompositionalRangeId>(null);

        /// <summary>
        /// The base starts from an empty dictionary, so totals come only from AddFromRegion calls.
        /// </summary>
        public RegionBulkMineralArea(IMineralDatabase mineralDatabase) : base(new Dictionary<CompositionalRangeEntry, double>())
        {
            _mineralDatabase = mineralDatabase;
        }

        public void AddFromRegion(IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> mineralStats)
        {
            foreach (var pair in mineralStats)
            {
                var mineralId = pair.Key;
                var mineralStat = pair.Value;

                // Unmeasured pixels are kept out of the histograms, the brightness map and the
                // area totals.
                if(mineralId == SolidSolutionCompositionalRangeId.Unmeasured)
                {
                    continue;
                }

                // Each histogram is added with weight 1.0 under its own mineral id.
                _bseHistograms.Add(mineralStat.BseHistogram, new[] { KeyValuePair.Create(mineralId, 1.0) });

                // Negative values are not stored.
                if (mineralStat.BrightestDominantPixel >= 0)
                {
                    DominantMineralBrightness.TryAdd(mineralId, (int)mineralStat.BrightestDominantPixel);
                }

                var mineral = _mineralDatabase.CompositionalRangesById[mineralId];

                // Area is the pixel count, found by summing every histogram bin: bins 3, 5 and 2
                // give 10.
                var coverageArea = pair.Value.BseHistogram.Data.Sum();
                BulkValue.AddToTotal(mineral, coverageArea);
            }
        }
    }
}
