/*
 * Builds ElementalDeportment results for one element, or a sequence of them for a full deportment,
 * from bulk mineral weights.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    public interface IElementalDeportmentFactory
    {
        ElementalDeportment CalculateForElement(IBulkMineralResultByWeight bulkMineralWeight, QSElement desiredElement);
        IEnumerable<ElementalDeportment> CalculateFullDeportment(IBulkMineralResultByWeight bulkMineralWeight);
        /// <summary>
        /// Unlike the two methods above, this takes no bulk weights: the caller supplies the
        /// per-mineral values directly, keyed by CompositionalRangeEntry.
        /// </summary>
        ElementalDeportment BuildDeportment(QSElement element, Dictionary<CompositionalRangeEntry, double> deportmentPerMineral);
    }
}
