/*
 * Turns bulk mineral areas into bulk weights by multiplying each mineral's area by its density.
 * The weights are rebuilt from the area source on each read, so they follow any change in it.
 * Percentages come from this recomputed weight map.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace WelterenMineralModel.SampleProperties
{
    public class BulkMineralWeight : IBulkMineralResultByWeight
    {
        protected readonly IBulkMineralResult _bulkMineralArea;

        public override IMineralDatabase MineralDatabase { get; }

        public BulkMineralWeight(
            IBulkMineralResult bulkMineralArea, 
            IMineralDatabase mineralDatabase)
        {
            _bulkMineralArea = bulkMineralArea;
            MineralDatabase = mineralDatabase;

            Trace.Assert(_bulkMineralArea != null);
            Trace.Assert(mineralDatabase != null);
        }

        public override Dictionary<CompositionalRangeEntry, double> BulkValue
        {
            get
            {
                var bulkValueWeight = new Dictionary<CompositionalRangeEntry, double>();
                foreach (var abundance in _bulkMineralArea.BulkValue)
                {
                    CompositionalRangeEntry mineralEntry = abundance.Key;

                    // Unmeasured entries are left out, so they get no key in the result and add
                    // nothing to the total behind the percentages.
                    if (mineralEntry.Id == SolidSolutionCompositionalRangeId.Unmeasured)
                        continue;

                    double area = abundance.Value;

                    // A NaN density counts as zero, so the mineral keeps its key with weight 0;
                    // for example, area 10 and density 2.5 give 25.
                    double density = double.IsNaN(mineralEntry.Density) ? 0.0f : abundance.Key.Density;
                    double computedBulkWeight = area * density;

                    bulkValueWeight[mineralEntry] = computedBulkWeight;
                }
                return bulkValueWeight;
            }
            protected set { }
        }

        public override Dictionary<CompositionalRangeEntry, double> BulkValuePercent
        {
            get
            {
                // Each read recomputes BulkValue from the area source before the percentages are
                // taken.
                return ComputePercents(BulkValue);
            }
            protected set { }
        }
    }
}
