/*
 * Supplies abstract bases for bulk results keyed by element or by compositional range entry. Each
 * holds a map of totals and a map derived from them, and a static helper turns the totals into
 * each key's fraction of their sum.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    public abstract class BulkSampleResultBase<TKey> : IBulkSampleResult<TKey>
    {
        public abstract Dictionary<TKey, double> BulkValue { get; protected set; }
        public abstract Dictionary<TKey, double> BulkValuePercent { get; protected set; }

        public static Dictionary<TKey, double> ComputePercents(Dictionary<TKey, double> totals)
        {
            if (totals == null)
            {
                return null;
            }

            // Each value is divided by the sum of all values, so {a: 2, b: 6} becomes {a: 0.25, b:
            // 0.75}: fractions of 1, not values out of 100. A null input gives null, and a zero
            // sum gives an empty map instead of a division by zero.
            var bulkTotal = totals.Values.Sum();

            if (bulkTotal == 0d)
            {
                return new Dictionary<TKey, double>();
            }
            // Passing totals.Comparer makes the new map match keys the same way as the input map.
            return totals.ToDictionary(p => p.Key, p => p.Value/bulkTotal, totals.Comparer);
        }
    }

    // This class uses QSElement
    public abstract class IBulkElementResult : BulkSampleResultBase<QSElement>
    {
    }

    // This class uses CompositionalRangeEntry
    public abstract class IBulkMineralResult : BulkSampleResultBase<CompositionalRangeEntry>
    {
    }

    public abstract class IBulkMineralResultByWeight : IBulkMineralResult
    {
        public abstract IMineralDatabase MineralDatabase { get; }
    }
}
