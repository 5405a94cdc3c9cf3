/*
 * Builds the BSE reporting data for a tile set from its stored BSE grey-scale histogram, a
 * background threshold and, when porosity is enabled, a porosity threshold. CreateFromContext
 * reads these from the database and passes them to the constructor. MineralRanges turns the
 * thresholds into ranges ending at 256, and SaveThresholds saves them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Reporting
{
    public class BseReporting : IBseReporting
    {
        public static BseReporting CreateFromContext(Guid tileSetGuid, IXRayDbContext dbContext)
        {
            // SingleOrDefault throws if more than one result matches; no match gives null.
            var bseGreyScale = dbContext.TileSetsResults.SingleOrDefault(x => x.TileSetId == tileSetGuid && x.Property.Name == "BSE");
            if (bseGreyScale == null)
            {
                // A tile set with no BSE result gets no BSE reporting, so callers must handle
                // null.
                return null;
            }
            // This tile set should never be null here because we had to instanciate TileSetId this way.
            var tileSet = dbContext.TileSets.SingleOrDefault(t => t.Id == tileSetGuid);
            var recipeId = tileSet?.ClassifiedRecipeId;
            // A missing background threshold counts as 0, and a fractional one is rounded down, so
            // 37.8 becomes 37.
            var threshold = (int) Math.Floor(tileSet.BackgroundBseThreshold.GetValueOrDefault());
            var roiPorosityValues = dbContext.GetEffectivePorosityThreshold(recipeId, tileSet);
            return new BseReporting(bseGreyScale.Histogram, threshold, roiPorosityValues);
        }

        /// <summary>
        /// Creates a BSE report from the histogram, the background threshold and,
        /// when enabled, the porosity threshold.
        /// </summary>
        public BseReporting(Rendario.Applications.WelterenMineral.BasicTypes.Models.Histogram histogram,
            int backgroundThreshold,
            Welteren.Report.Types.PorositySettings porosityThreshold)
        {
            Histogram = histogram;

            BackgroundThreshold = new ThresholdValues(backgroundThreshold);
            // When porosity is disabled PorosityThreshold stays null, which MineralRanges and
            // SaveThresholds both check for.
            if (porosityThreshold.Enabled)
            {
                PorosityThreshold = new ThresholdValues(porosityThreshold.Threshold);
            }
        }

        public ThresholdValues BackgroundThreshold { get; private set; }

        public ThresholdValues PorosityThreshold { get; private set; }

        public ICollection<BseRange> MineralRanges
        {
            get
            {
                // A new list is built on each read. It holds one range starting at the background
                // threshold and, when there is one, a second starting at the porosity threshold,
                // each reaching 256.
                var ranges = new List<BseRange>
                                {
                                    new BseRange(BackgroundThreshold.SavedValue, 256)
                                };
                if (PorosityThreshold != null)
                {
                    ranges.Add(new BseRange(PorosityThreshold.SavedValue, 256));
                }
                return ranges;
            }
        }

        #region Implementation of IBseReporting

        public Rendario.Applications.WelterenMineral.BasicTypes.Models.Histogram Histogram { get; private set; }

        #endregion

        public void SaveThresholds()
        {
            BackgroundThreshold.Save();
            PorosityThreshold?.Save();
        }
    }
}
