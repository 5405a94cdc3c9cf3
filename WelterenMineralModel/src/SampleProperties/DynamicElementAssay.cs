/*
 * Estimates an element assay from bulk mineral weights. Each read of BulkValue walks the weight
 * map, multiplies each mineral's weight by the element fractions stored on its entry, and sums
 * these per element. BulkValuePercent works from that recomputed map, so every read reflects the
 * current weights.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace WelterenMineralModel.SampleProperties
{
    public class DynamicElementAssay : IBulkElementResult
    {
        private readonly IBulkMineralResultByWeight _bulkMineralWeight;

        public override Dictionary<QSElement, double> BulkValue
        {
            get
            {
                // Null when there is no weight source or its mineral database is missing or not
                // loaded.
                var assayPercentage = ComputeAssay(_bulkMineralWeight);
                return assayPercentage;
            }
            protected set { }
        }

        public override Dictionary<QSElement, double> BulkValuePercent
        {
            get
            {
                // May receive null from BulkValue when the database is not ready.
                return ComputePercents(BulkValue);
            }
            protected set { }
        }

        public DynamicElementAssay(IBulkMineralResultByWeight bulkMineralWeight)
        {
            this._bulkMineralWeight = bulkMineralWeight;
        }

        /// <summary>
        /// Computes the assay based on an incorporeal concentration chart, which you can elect to 
        /// equip this class with. 
        /// </summary>
        /// <param name="mineralWeight"></param>
        /// <returns>A map of the chemical elements found in the sample and their weight fraction</returns>
        private Dictionary<QSElement, double> ComputeAssay(IBulkMineralResultByWeight mineralWeight)
        {
            if (mineralWeight == null)
                return null;

            // The database is only checked for presence and load state; the element fractions
            // themselves come from each mineral entry.
            IMineralDatabase mineralDatabase = mineralWeight.MineralDatabase;
            if (mineralDatabase == null || !mineralDatabase.IsLoaded || mineralWeight == null)
                return null;

            var concentrationByWeight = mineralWeight.BulkValue;
            var assay = new Dictionary<QSElement, double>();
            foreach (var concentration in concentrationByWeight)
            {
                double perMineralConcentrationWeight = concentration.Value;

                var mineralEntry = concentration.Key;
                var mineralAssay = mineralEntry.ElementalAssay;

                foreach (var elementAssayPercentage in mineralAssay)
                {
                    // Example: mineral A weight 25 with O 0.5 and mineral B weight 10 with O 0.4
                    // give 12.5 + 4 = 16.5 for O.
                    assay.AddToTotal(elementAssayPercentage.Key, elementAssayPercentage.Value * perMineralConcentrationWeight);
                }
            }
            // The totals are weighted sums, not fractions; they only sum to 1 if the element
            // fractions and weights are already normalised.
            return assay;
        }
    }
}
