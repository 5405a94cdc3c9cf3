using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Welteren.Report.Calculations
{
    /// <summary>
    /// Creates deportment zoomed on @element
    /// </summary>
    public class DeportmentFactory : IElementalDeportmentFactory
    {
        /// <summary>
        /// Null ctr
        /// </summary>
        public DeportmentFactory()
        {
        }

        /// <summary>
        /// Generates deportment based on mass / percent relative only to chosen
        /// elemental weight.
        /// </summary>
        /// <param name="bulkMineralWeight">
        /// Data set
        /// </param>
        /// <param name="desiredElement">
        /// Required element
        /// </param>
        /// <returns>
        /// Deportment per mineral id
        /// </returns>
        public ElementalDeportment CalculateForElement (IBulkMineralResultByWeight bulkMineralWeight, QSElement desiredElement)
        {
            // The cast requires the argument to derive from
            // BulkSampleResultBase<CompositionalRangeEntry>; any other implementation throws
            // InvalidCastException here.
            Dictionary<CompositionalRangeEntry, double> perMineralWeightPercentage = ((BulkSampleResultBase<CompositionalRangeEntry>)bulkMineralWeight).BulkValuePercent;
           
            Dictionary<CompositionalRangeEntry, double> elementMassPerMineral = GetElementMassPercentPerMineral (
                    desiredElement, perMineralWeightPercentage, bulkMineralWeight.MineralDatabase);

            // The deportment is each mineral's share of the element; the element's mass share of
            // the sample is the sum of the products before they are rescaled.
            ElementalDeportment deportment = BuildDeportment (desiredElement, BulkSampleResultBase<CompositionalRangeEntry>.ComputePercents(elementMassPerMineral));
            deportment.ElementMass = elementMassPerMineral.Sum(kvp => kvp.Value);
            return deportment;
        }

        private Dictionary<CompositionalRangeEntry, double> GetElementMassPercentPerMineral (
            QSElement element, 
            Dictionary<CompositionalRangeEntry, double> bulkMineralWeightPercentage, 
            IMineralDatabase mineralDatabase)
        {
            foreach (KeyValuePair<CompositionalRangeEntry, double> kvp in bulkMineralWeightPercentage)
            {
                // Every mineral in the sample must be in the database before any lookup, because
                // the indexer in the query below would otherwise throw KeyNotFoundException.
                if (! mineralDatabase.CompositionalRangesById.ContainsKey(kvp.Key.Id))
                {
                    // The whole result becomes empty when even one mineral id is unknown, not just
                    // that mineral's entry.
                    return new Dictionary<CompositionalRangeEntry, double>();
                }
            }

            // Minerals whose assay lacks the element are dropped, so they get no entry at all
            // rather than a zero.
            Dictionary<CompositionalRangeEntry, double> result = 
                bulkMineralWeightPercentage.Where(kvp => mineralDatabase.CompositionalRangesById[kvp.Key.Id].ElementalAssay.ContainsKey(element))
                .ToDictionary(kvp => kvp.Key, 
                        kvp => 
                        {
                            CompositionalRangeEntry mineralEntry = kvp.Key; 
                            double mineralMassPercent = kvp.Value;
                            IReadOnlyDictionary<QSElement, double> elementalAssay = mineralDatabase.CompositionalRangesById[mineralEntry.Id].ElementalAssay;

                            Trace.Assert (elementalAssay.ContainsKey(element));

                            double elementMassPercentInThisMineral = elementalAssay[element];

                            // This is the mineral's share times the element's share within it,
                            // e.g. 60 × 10 = 600 and 40 × 50 = 2000. CalculateForElement then
                            // rescales these products.
                            return mineralMassPercent * elementMassPercentInThisMineral;
                });
       
            return result;
        }

        /// <inheritdoc/>        
        public IEnumerable<ElementalDeportment> CalculateFullDeportment (IBulkMineralResultByWeight bulkMineralWeight)
        {
            // This uses the BulkValue keys, while CalculateForElement reads BulkValuePercent. An
            // id missing from the database throws here rather than giving null.
            IEnumerable<QSElement> relevantElements =
                ((BulkSampleResultBase<CompositionalRangeEntry>)bulkMineralWeight).BulkValue.Keys
                                 .SelectMany(id => bulkMineralWeight.MineralDatabase.CompositionalRangesById[id.Id].ElementalAssay.Keys)
                                 .Distinct();

            // The sequence is lazy, so each enumeration runs the calculation again for every
            // distinct element.
            return relevantElements.Select(element => CalculateForElement(bulkMineralWeight, element));
        }

        /// <summary>
        /// Converts the raw dictionary of mineral entry -> mass percent to the standard format
        /// </summary>
        /// <param name="element">
        /// Required element
        /// </param>
        /// <param name="deportmentPerMineral">
        /// Mineral map
        /// </param>
        /// <returns>
        /// A result object
        /// </returns>
        public ElementalDeportment BuildDeportment(QSElement element, Dictionary<CompositionalRangeEntry, double> deportmentPerMineral)
        {
            // This is the sum of the per-mineral values as passed in, so its scale matches the
            // dictionary's scale.
            double elementMass = deportmentPerMineral.Sum(kvp => kvp.Value);

            return new ElementalDeportment
            {
                Element = element,
                ElementMass = elementMass,
                Deportment = deportmentPerMineral,
            };
        }
    }
}
