/*
 * Builds a one-column property table for a single region from a bulk mineral result and the
 * mineral database. The constructor derives the only row title, "Sample" followed by the database
 * density property name, and its unit. GetData adds up the custom properties of each classified
 * range, weighted by that range's share, then stores the sample density under the row title. It
 * returns one value per row title in title order, using 0 for any title that has no total.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WelterenMineralModel.Reporting
{
    public class PropertiesDataGridColumnSource : IDataGridColumnSource
    {
        /// <summary>
        /// Joined to the density property name with a space, so a property named Density gives the
        /// row title "Sample Density".
        /// </summary>
        private const string SampleDensityNamePrefix = "Sample";
        private readonly IBulkMineralResult _areaModal;
        private readonly IMineralDatabase _database;
        private readonly string _regionName;
        /// <summary>
        /// Row titles that GetData and RowColours follow in order; _units must stay the same length
        /// and order so each unit lines up with its row.
        /// </summary>
        private readonly List<string> _customPropertyNames;
        private readonly List<string> _units;
        private readonly string _sampleDensityPropertyName;

        public PropertiesDataGridColumnSource(IBulkMineralResult areaModal, IMineralDatabase database, string regionName)
        {
            // If the database has no minerals, the unit stays empty and the row title is an empty
            // string.
            var unit = string.Empty;
            var firstDatabaseEntry = database.Minerals.FirstOrDefault();
            if (firstDatabaseEntry != null)
            {
                var sampleDensityProperty = firstDatabaseEntry.DensityProperty;
                _sampleDensityPropertyName = string.Format("{0} {1}", SampleDensityNamePrefix, sampleDensityProperty.Name);
                unit = sampleDensityProperty.Unit;
            }
            else
                _sampleDensityPropertyName = string.Empty;

            _areaModal = areaModal;
            _database = database;
            _regionName = regionName;

            // Both lists start with exactly one element, so the single data value, title, unit and
            // colour all share index 0.
            _customPropertyNames = new List<string> { _sampleDensityPropertyName };
            _units = new List<string> { unit }.ToList();
        }

        public Type ReportingType
        {
            // A null reporting type and null sequence numbers mean the grid gets no sequence
            // column.
            get { return null; }
        }

        public List<double> GetSequenceNumbers()
        {
            return null;
        }

        public string GetSequenceHeader()
        {
            return string.Empty;
        }

        public List<string> GetRowTitles()
        {
            return _customPropertyNames;
        }

        public List<string> GetUnits()
        {
            return _units;
        }

        public string GetTitlesHeader()
        {
            return "Property";
        }

        /// <summary>
        /// Adds the shares of every range except unclassified and unmeasured ones. GetData divides
        /// by this total so that classified shares sum to one: shares of 60 and 20 with 20
        /// unclassified give 80, and the 60 range is weighted 0.75.
        /// </summary>
        private double GetClassifiedProportion()
        {
            double percentNonClassified = _areaModal.BulkValuePercent.Where(
                kvp => kvp.Key.Id != SolidSolutionCompositionalRangeId.Unclassified && kvp.Key.Id != SolidSolutionCompositionalRangeId.Unmeasured).Sum(
                kvp => kvp.Value);
            return percentNonClassified;
        }

        public List<Color?> RowColours
        {
            // Gives one null colour per row title, so the count always matches GetRowTitles.
            get { return _customPropertyNames.Select(_ => (Color?)null).ToList(); }
        }

        /// <summary>
        /// Weighted sum of density times share over every range except unmeasured ones, with
        /// unclassified material taking the database default density. Shares are rescaled by the
        /// total measured share: 50 at 2.6 plus 30 at 3.0 gives 220 / 80 = 2.75.
        /// </summary>
        public double GetSampleDensity()
        {
            double sampleDensity = 0.0;
            // Unlike GetClassifiedProportion, this total includes unclassified material, because
            // unclassified material still adds density through the database default.
            double measuredProportion = _areaModal.BulkValuePercent.Where(
                r => r.Key.Id != SolidSolutionCompositionalRangeId.Unmeasured).Sum(r => r.Value);
            foreach (var kvp in _areaModal.BulkValuePercent)
            {
                if (kvp.Key.Id == SolidSolutionCompositionalRangeId.Unmeasured)
                    continue;
                var density = kvp.Key.Id == SolidSolutionCompositionalRangeId.Unclassified
                    ? _database.UnclassifiedDensity : _database.CompositionalRangesById[kvp.Key.Id].Density;
                var percentNonClassified = kvp.Value / measuredProportion;
                sampleDensity += percentNonClassified * density;
            }
            return sampleDensity;
        }

        public List<double> GetData()
        {
            var runningTotal = new Dictionary<string, double>();
            var classifiedProportion = GetClassifiedProportion();

            // iterate through all ranges and sum for from minerals
            foreach (var kvp in _areaModal.BulkValuePercent)
            {
                // skip entry if not classified or unmeasured
                if (kvp.Key.Id == SolidSolutionCompositionalRangeId.Unclassified || kvp.Key.Id == SolidSolutionCompositionalRangeId.Unmeasured)
                    continue;

                // gets the entry in the db for this compositional range
                var rangeEntry = _database.CompositionalRangesById[kvp.Key.Id];
                var percentNonClassified = kvp.Value / classifiedProportion;

                // get properties from mineral density for compositional range and add to total
                foreach (var property in rangeEntry.CustomProperties.Select(k => k.Value))
                {
                    // A numeric value of null counts as 0. A boolean counts as 1 only when true,
                    // so its weighted total is the classified fraction that has the flag set. Any
                    // other property type is skipped.
                    double propToAdd;
                    if (property is CustomNumericMineralProperty numericProperty)
                        propToAdd = numericProperty.Value == null ? 0.0 : (double)numericProperty.Value;
                    else if (property is CustomBooleanMineralProperty booleanProperty)
                        propToAdd = booleanProperty.Value == true ? 1 : 0;
                    else
                        continue;

                    runningTotal.AddToTotal(property.Name, percentNonClassified * propToAdd);
                }
            }

            // special case - add the sample density
            runningTotal[_sampleDensityPropertyName] = GetSampleDensity();

            // iterate over custom property names and save value, backfill with 0 if not present
            return _customPropertyNames.Select(n => runningTotal.ContainsKey(n) ? runningTotal[n] : 0).ToList();
        }

        /// <summary>
        /// Values are absolute quantities such as density, so the grid must not show them as
        /// percentages.
        /// </summary>
        public bool IsDataPercentage
        {
            get { return false; }
        }

        public string GetDataHeader()
        {
            // The region name is used as the header of the single data column.
            return _regionName;
        }

        public string FormatString
        {
            // The standard .NET "N3" format shows three decimals with group separators, so 2.75 is
            // shown as "2.750".
            get { return "N3"; }
        }

        /// <summary>
        /// Does nothing, because GetData calls GetSampleDensity again each time it runs.
        /// </summary>
        public void RecomputeDensity()
        {
            return;
        }
    }
}
