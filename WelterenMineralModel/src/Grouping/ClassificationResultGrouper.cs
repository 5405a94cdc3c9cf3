using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace WelterenMineralModel.Grouping
{
    /// <summary>
    /// A class that provides a wrapper around grouping classification results into mineral groups, species and varieties.
    /// This will rely on the minerals in the mineral database itself as the grouping constraint.
    /// </summary>
    public class ClassificationResultGrouper
    {
        #region Fields
        private readonly IEnumerable<KeyValuePair<MineralVariationId,double>> _classifications;
        private readonly IMineralDatabase _database;
        private ReportingLevel _level;
        private readonly ICompositionalFlattenEngine _compositionalFlattenEngine;
        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a result grouper given a mineral database, the results to group and the level
        /// to group them at.
        /// </summary>
        /// <param name="classifications">A classification result as produced by a Classification engine.</param>
        /// <param name="database">A mineral database.</param>
        /// <param name="level">The hierarchical level to group results at.</param>
        public ClassificationResultGrouper(IEnumerable<KeyValuePair<MineralVariationId,double>> classifications, IMineralDatabase database, ReportingLevel level)
        {
            _classifications = classifications;
            _database = database;
            _level = level;
            
            // The flatten engine is built once and reused by every regroup.
            _compositionalFlattenEngine = new CompositionalFlattenEngine(_database, null);
            // Grouping runs immediately, so GroupedClassification is filled as soon as the object
            // exists.
            Regroup();
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Gets the current grouped classification for a given results.
        /// </summary>
        public IReadOnlyDictionary<EntryLabel, double> GroupedClassification { get; private set; }

        /// <summary>
        /// Sets the grouping level and upates the group classification.
        /// </summary>
        /// <param name="level">The level to group results at.</param>
        public void SetGroupingLevel(ReportingLevel level)
        {
            _level = level;
            // Changing the level rebuilds the whole result; the previous dictionary is replaced,
            // not modified.
            Regroup();
        }

        #endregion
        #region Private Members

        /// <summary>
        /// Generates a grouped classified result.
        /// </summary>
        private void Regroup()
        {
            var groupedClassifications = new Dictionary<EntryLabel, double>();
            // The final argument is passed as true; when this call reports failure, only the
            // end-member entries below are returned.
            if (_compositionalFlattenEngine.ComputeSolidSolutionComposition(_classifications, out Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> groupedCompositionalRanges, true))
            {
                //The classification : Fe, 0.13; Mg, 0.74; Al, 0.13; O, 0.138. Maps to a composite Fo78.
                //These get parsed and summed before grouping.
                groupedClassifications = groupedCompositionalRanges.ToDictionary(kvp => new EntryLabel(kvp.Key.AsFriendlyString(),false), kvp => kvp.Value.Concentration);
            }

            // The end-member of each classified variation is added as well
            var endMemberClassification = _classifications.Select(v => new {variation = _database.VariationsById[v.Key],value = v.Value}).ToDictionary(v => new EntryLabel(v.variation.Description,v.variation.ReferenceMineralEntry.Synthetic), v => v.value);
            // End-member entries overwrite any compositional-range entry with an equal label, so
            // end-member values win on a clash.
            endMemberClassification.Keys.ToList().ForEach(k => groupedClassifications[k] = endMemberClassification[k]);

            GroupedClassification  = groupedClassifications;
        }
    

        #endregion
    }


}
