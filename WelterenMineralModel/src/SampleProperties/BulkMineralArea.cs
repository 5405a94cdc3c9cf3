using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;

namespace WelterenMineralModel.SampleProperties
{
    /// <summary>
    /// A collection of mineral phases found in the sample with the area to which
    /// that mineral phase contributes toward it's bulk value.
    /// </summary>
    public class BulkMineralArea : IBulkMineralResult
    {
        /// <summary>
        /// The dictionary is stored as given, not copied, so later changes by the caller show
        /// through.
        /// </summary>
        public BulkMineralArea(Dictionary<CompositionalRangeEntry, double> bulkValue)
        {
            BulkValue = bulkValue;
        }


        public override Dictionary<CompositionalRangeEntry, double> BulkValue { get; protected set; }

        /// <summary>
        /// Recomputed on every read from the current BulkValue.
        /// </summary>
        public override Dictionary<CompositionalRangeEntry, double> BulkValuePercent
        {
            get
            {
                return ComputePercents(BulkValue);
            }
            protected set { }
        }
    }
}
