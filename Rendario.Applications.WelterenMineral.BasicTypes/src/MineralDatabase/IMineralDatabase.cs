/*
 * Declares the mineral database contract: minerals, their variations, and solid solutions with
 * their compositional ranges, each looked up by typed ids. It also covers colour blending,
 * proportion calculations and the set of enabled ranges. ReInitialise loads the full content in
 * one call, while UpdateColoursAndProperties changes only variations, ranges and unclassified
 * colour and density. IMineralEndMemberClamp declares clamping settings that are applied using a
 * database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public interface IMineralDatabase
    {
        IEnumerable<QSElement> AllAvailableElements { get; }
        Guid Id { get; }

        bool IsLoaded { get; }

        /// <summary>
        /// Keyed by custom property name, in the same shape as the maxCustomPropertyValues argument
        /// of ReInitialise.
        /// </summary>
        Dictionary<string, double> MaxCustomPropertyValues { get; }

        /// <summary>
        /// Returns all the minerals available
        /// </summary>
        IEnumerable<MineralDatabaseEntry> Minerals { get; }

        /// <summary>
        /// Has the same type as the background argument of ReInitialise.
        /// </summary>
        SolidSolutionCompositionalRangeDefinition BackgroundMineralDefinition { get; }

        /// <summary>
        /// Mappings from IDs to Minerals
        /// </summary>
        IReadOnlyDictionary<MineralId, MineralDatabaseEntry> MineralsById { get; }

        /// <summary>
        /// Mappings of ID to solid solutions range
        /// </summary>
        IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionalRangeEntry>
            CompositionalRangesById { get; }

        /// <summary>
        /// all minerals that are part of a given solid solution
        /// </summary>
        IDictionary<SolidSolutionName, IReadOnlyList<MineralDatabaseEntry>> MineralsBySolidSolutionName { get; }

        /// <summary>
        /// Returns all the solid solutions names available
        /// </summary>
        IEnumerable<SolidSolutionName> SolidSolutionNames { get; }

        /// <summary>
        /// Pairs with SolidSolutionIsEnabledByDefault, which answers the same question for a single
        /// name.
        /// </summary>
        IEnumerable<SolidSolutionName> SolidSolutionNamesEnabledByDefault { get; }

        /// <summary>
        /// Sets which compositional ranges are enabled. GetEnabledCompositionalRanges reads the set
        /// back, and SetAllCompositionalRangesEnabled needs no list.
        /// </summary>
        void SetEnabledCompositionalRanges(
            IReadOnlyList<SolidSolutionCompositionalRangeId> compositionalRanges);
        
        IReadOnlyList<SolidSolutionCompositionalRangeId> GetEnabledCompositionalRanges();

        /// <summary>
        /// Kept as two separate name sets, one for spatial reduction and one for trace amounts.
        /// </summary>
        HashSet<SolidSolutionName> SolidSolutionNamesForSpatialReduction { get; }

        HashSet<SolidSolutionName> SolidSolutionNamesForTraceAmounts { get; }


        /// <summary>
        /// Returns all the materials available
        /// </summary>
        IEnumerable<MineralDatabaseVariation> Variations { get; }

        /// <summary>
        /// mapping of Variation IDs to the variations found
        /// </summary>
        IReadOnlyDictionary<MineralVariationId, MineralDatabaseVariation> VariationsById { get; }

        /// <summary>
        /// Takes pairs of compositional range id and composition result, and returns a single
        /// colour.
        /// </summary>
        Color GetBlendedColour(
            IEnumerable<KeyValuePair<SolidSolutionCompositionalRangeId, SolidSolutions.CompositionResult>>
                mineralConcentrations);

        /// <summary>
        /// The two overloads reach the same entry type, one from a mineral id and one from a
        /// variation id.
        /// </summary>
        MineralDatabaseEntry GetMineralEntry(MineralId mineralId);

        MineralDatabaseEntry GetMineralEntry(MineralVariationId mineralVariation);

        /// <summary>
        /// Goes the other way, from an entry to its variation ids, which are returned as a
        /// sequence.
        /// </summary>
        IEnumerable<MineralVariationId> GetMineralVariationId(MineralDatabaseEntry entry);
        
        /// <remarks>
        ///     Needed for Maps projects where we would read the Mineral ID stored by Maps.
        /// </remarks>
        bool TryGetMineralId(Guid rawMineralGuid, out MineralId mineralId);

        /// <summary>
        /// Selects compositional ranges by a description at one level of MineralDatabaseHierarchy.
        /// </summary>
        IEnumerable<CompositionalRangeEntry> GetSolidSolutionsAtReportingLevel(string description,
            MineralDatabaseHierarchy.ReportingLevel level);

        /// <summary>
        /// Resolves each given range id to its entry.
        /// </summary>
        IEnumerable<CompositionalRangeEntry> GetCompositionlalRanges(
            IEnumerable<SolidSolutionCompositionalRangeId> ids);

        /// <summary>
        /// Returns the range ids that belong to the given solid solutions.
        /// </summary>
        IEnumerable<SolidSolutionCompositionalRangeId> GetMineralsInSolidSolutions(
            IEnumerable<SolidSolutionName> solidSolutions);

        /// <summary>
        /// Returns one number for how much of a solid solution the variation proportions make up,
        /// with a flag that controls clamping near end members.
        /// </summary>
        double ProportionOfSolidSolution(SolidSolutionName solidSolution,
            IEnumerable<KeyValuePair<MineralVariationId, double>> mineralCompositions,
            bool clampCompositionsNearEndMembers);

        /// <summary>
        /// Gives the same kind of result for several solid solutions at once, keyed by name.
        /// </summary>
        Dictionary<SolidSolutionName, double> GetSolidSolutionProportions(
            IEnumerable<KeyValuePair<MineralVariationId, double>> rawVariationComposition);

        /// <summary>
        /// Reinitialises the database
        /// </summary>
        void ReInitialise(IReadOnlyList<ISolidSolution> solidSolutions,
            IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRanges,
            IReadOnlyList<MineralDatabaseVariation> variations, Dictionary<string, double> maxCustomPropertyValues,
            Color unclassifiedColour, double unclassifiedDensity, MineralId unknownMineral,
            SolidSolutionCompositionalRangeDefinition background, RecipeId recipeId,
            IReadOnlyList<CompositionalRangeAssay> compositionalRangeAssays,
            IReadOnlyList<SumSpectrumMetadata> sumSpectraMetadata);

        bool SolidSolutionIsEnabledByDefault(SolidSolutionName solidSolutionName);

        /// <summary>
        /// Lists the solid solutions that cover a classification given as variation proportions.
        /// </summary>
        List<SolidSolutionEntry> SolidSolutionsEncompassingClassification(
            IEnumerable<KeyValuePair<MineralVariationId, double>> classification);

        /// <summary>
        /// The colour and density for unclassified material can be set through both ReInitialise
        /// and UpdateColoursAndProperties.
        /// </summary>
        Color UnclassifiedColour { get; }

        double UnclassifiedDensity { get; }

        /// <summary>
        /// Changes variations, ranges and unclassified values without the full ReInitialise
        /// argument list.
        /// </summary>
        void UpdateColoursAndProperties(
            IReadOnlyList<MineralDatabaseVariation> mineralDatabaseVariations,
            IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRanges,
            Color unclassifiedColour, double unclassifiedDensity);

        SolidSolutionEntry GetSolidSolution(SolidSolutionName name);

        MineralId UnclassifiedMineralId { get; }

        /// <summary>
        /// Groups variation proportions under their mineral ids, giving one value per mineral.
        /// </summary>
        Dictionary<MineralId, double> GroupVariationsByMineralId(
            IEnumerable<KeyValuePair<MineralVariationId, double>> mineralVariationProportions);

        MineralId GetMineralId(MineralVariationId variationId);

        /// <summary>
        /// Both dictionaries are keyed by solid solution name: this one holds one definition per
        /// name, and the next holds the list of range ids per name.
        /// </summary>
        IDictionary<SolidSolutionName, SolidSolutionCompositionalRangeDefinition>
            SolidSolutionCompositionalRanges { get; }

        IDictionary<SolidSolutionName, List<SolidSolutionCompositionalRangeId>> SolidSolutionCompositionalRangeIds { get; }

        /// <summary>
        /// Takes a raw Guid rather than a typed id, and returns the entry directly with no out
        /// flag, unlike TryGetMineralId.
        /// </summary>
        CompositionalRangeEntry TryGetCompositionalRangeEntry(Guid rawGuid);

        void SetAllCompositionalRangesEnabled();

        /// <summary>
        /// Finds the solid solutions that have the given mineral as an end member.
        /// </summary>
        IEnumerable<SolidSolutionEntry> GetSolidSolutionsForEndMember(MineralId mineralId);
    }

    /// <summary>
    /// Active and SharedEndMemberConcentrationThreshold are both settable, so clamping can be
    /// switched and tuned on an existing instance.
    /// </summary>
    public interface IMineralEndMemberClamp
    {
        bool Active { get; set; }

        double SharedEndMemberConcentrationThreshold { get; set; }


        void SetEnabledSolidSolutionsFromDefaults(IMineralDatabase mineralDatabase);

        void SetPreferredSolidSolutionsFromBruceLee(IMineralDatabase _mineralDatabase,
            Dictionary<SolidSolutionCompositionalRangeId, double> relativeImportance);


        /// <summary>
        /// Takes the variation composition and the solid solution composition as dictionaries, and
        /// reports its outcome as a bool.
        /// </summary>
        bool ConvertCornerCompositionToPreferredSolidSolution(
            Dictionary<MineralVariationId, double> mineralVriationComposition,
            Dictionary<SolidSolutionName, double> solidSolutionComposition);
    }
}
