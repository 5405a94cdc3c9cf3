/*
 * Holds an in-memory mineral database of mineral entries, their variations, solid solutions built
 * from end-member minerals, and the compositional ranges inside each solid solution, and answers
 * lookups, colour blends and composition breakdowns over them. Both constructors go through
 * ReInitialise, which builds every lookup in a fixed order because later lookups read earlier
 * ones. Each compositional range has an Enabled flag; SetEnabledCompositionalRanges sets those
 * flags and rebuilds the enabled solid-solution set that SolidSolutionsEncompassingClassification
 * filters on. A composition keyed by variation id is mapped to candidate solid solutions through
 * their end members, end members shared by two candidates are halved, and each candidate's share
 * is its summed concentration over the summed total. UpdateColoursAndProperties refreshes colours,
 * densities and custom properties on the existing entries without rebuilding any lookup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    /// <summary>
    /// The lookups exposed here are derived from one another, so they are only replaced together
    /// through ReInitialise. Between calls they are mutated in place only by the enable-flag
    /// setters and the colour and property update.
    /// </summary>
    public class MineralDatabase : IMineralDatabase
    {
        #region Private Fields

        /// <summary>
        /// Solid solutions in input order. Each holds the mineral entries of its end members that
        /// were found among the variations' reference minerals.
        /// </summary>
        private List<SolidSolutionEntry> _solidSolutions;

        /// <summary>
        /// Replaced with a new set on every rebuild rather than cleared. A caller that kept the set
        /// returned by EnabledSolidSolutions still holds the old contents after the flags change.
        /// </summary>
        private HashSet<SolidSolutionEntry>           _enabledSolidSolutions         = new HashSet<SolidSolutionEntry>();
        /// <summary>
        /// Inverse of the end-member relation: a mineral id maps to every solid solution that lists
        /// it as an end member. A mineral that is an end member of none has no key.
        /// </summary>
        private Dictionary<MineralId, List<SolidSolutionEntry>> _solidSolutionEntriesByMineralId;

        #endregion

        #region Constructor

        /// <summary>
        /// Each construction gets a fresh Id, and ReInitialise does not change it, so the Id
        /// identifies the instance rather than its contents.
        /// </summary>
        [Obsolete]
        public MineralDatabase(
            IReadOnlyList<ISolidSolution> solidSolutions,
            IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRanges,
            IReadOnlyList<MineralDatabaseVariation> variations,
            Dictionary<string, double> maxCustomPropertyValues,
            Color unclassifiedColour,
            double unclassifiedDensity,
            MineralId unknownMineral,
            SolidSolutionCompositionalRangeDefinition background,
            RecipeId recipeId,
            IReadOnlyList<CompositionalRangeAssay> compositionalRangeAssays,
            IReadOnlyList<SumSpectrumMetadata> sumSpectraMetadata)
        {
            Id = Guid.NewGuid();
            // All state, including the enabled set, is built here, so the instance is fully usable
            // once the constructor returns.
            ReInitialise(
                solidSolutions,
                solidSolutionCompositionalRanges,
                variations,
                maxCustomPropertyValues,
                unclassifiedColour,
                unclassifiedDensity,
                unknownMineral,
                background,
                recipeId, 
                compositionalRangeAssays,
                sumSpectraMetadata);
        }

        /// <summary>
        /// Builds an empty database. No variations are supplied, so IsLoaded is false until
        /// ReInitialise is called with real data.
        /// </summary>
        public MineralDatabase()
            : this(new List<ISolidSolution>(), new List<SolidSolutionCompositionalRangeDefinition>(), new List<MineralDatabaseVariation>(), new Dictionary<string, double>(), Color.FromArgb(255, 192, 0), 1.0, MineralId.Unclassified, new SolidSolutionCompositionalRangeDefinition(), RecipeId.EmptyRecipeId, new List<CompositionalRangeAssay>(), new List<SumSpectrumMetadata>())
        {
        }

        #endregion Constructor

        /// <summary>
        /// Every known range whose id is not in the list is switched off, so the list is the full
        /// enabled set and not an addition. The flag is written onto the CompositionalRange objects
        /// shared with the definitions, which makes the change visible through every lookup that
        /// reaches those objects.
        /// </summary>
        public void SetEnabledCompositionalRanges(IReadOnlyList<SolidSolutionCompositionalRangeId> compositionalRanges)
        {
            // Nasty ass Linq. Convert dictionary kvps to lists then add them all + map to distinct mineral classifications
            SolidSolutionCompositionalRangeIds.SelectMany(kvp => kvp.Value).ToList()
                .ForEach(r => r.CompositionalRange.Enabled = compositionalRanges.Contains(r));

            // The enabled solid-solution set is derived from the flags, so it has to be rebuilt
            // after they change, or the filtering done by SolidSolutionsEncompassingClassification
            // would use stale data.
            RebuildEnabledSolidSolutions();
        }

        /// <summary>
        /// Reads the current flags on each call, so the result reflects the latest
        /// SetEnabledCompositionalRanges. Distinct drops ids that compare equal.
        /// </summary>
        public IReadOnlyList<SolidSolutionCompositionalRangeId> GetEnabledCompositionalRanges()
        {
            return SolidSolutionCompositionalRangeIds.SelectMany(kvp => kvp.Value).Distinct().Where(o => o.CompositionalRange.Enabled).ToList();
        }

        /// <summary>
        /// A solid solution counts as enabled when at least one of its compositional ranges is
        /// enabled. Several enabled ranges of one solid solution collapse into a single set member.
        /// </summary>
        private void RebuildEnabledSolidSolutions()
        {
            // The sequence is lazy and is only evaluated when the HashSet below is constructed, so
            // the flags are read at that moment.
            var newEnabledSolidSolutions = GetEnabledCompositionalRanges()
                .Select(c => c.SolidSolutionName)
                .Select(ssn => GetSolidSolution(ssn));

            _enabledSolidSolutions = new HashSet<SolidSolutionEntry>(newEnabledSolidSolutions);
        }

        /// <summary>
        /// Returns the live set object. Membership is tested by
        /// SolidSolutionsEncompassingClassification.
        /// </summary>
        public ISet<SolidSolutionEntry> EnabledSolidSolutions => _enabledSolidSolutions;

        /// <summary>
        /// Passes every range id known to the database, so each range's flag becomes true.
        /// </summary>
        public void SetAllCompositionalRangesEnabled()
        {
            // Nasty ass Linq. Convert dictionary kvps to lists then add them all + map to distinct mineral classifications
            var allTheMinerals = SolidSolutionCompositionalRangeIds.SelectMany(kvp => kvp.Value).ToList();
            SetEnabledCompositionalRanges(allTheMinerals);
            RebuildEnabledSolidSolutions();
        }

        /// <summary>
        /// Gathers the element keys of every mineral's elemental assay, drops duplicates and sorts
        /// them by atomic number. It is recomputed on each enumeration.
        /// </summary>
        public IEnumerable<QSElement> AllAvailableElements => Minerals.SelectMany(entry => entry.ElementalAssay.Keys).Distinct().OrderBy(element => element.AtomicNumber);

        /// <summary>
        /// Assigned once by the constructor. ReInitialise leaves it unchanged.
        /// </summary>
        public Guid Id { get; private set; }
        #region Public API

        /// <summary>
        /// True once at least one variation has been loaded. A database built by the parameterless
        /// constructor reports false.
        /// </summary>
        public bool IsLoaded => VariationsById.Any();

        public MineralId UnclassifiedMineralId { get; private set; }

        public MineralDatabaseEntry UnclassifiedMineralDatabaseEntry { get; private set; }

        /// <summary>
        /// Each distinct reference mineral appears once, even when several variations point at it.
        /// </summary>
        public IEnumerable<MineralDatabaseEntry> Minerals => MineralsById.Values;

        public IReadOnlyDictionary<MineralId, MineralDatabaseEntry> MineralsById { get; private set; }

        public IDictionary<SolidSolutionName, IReadOnlyList<MineralDatabaseEntry>> MineralsBySolidSolutionName { get; private set; }

        /// <summary>
        /// The properties below read _solidSolutions on each access and build a new collection
        /// every time, so later changes are not reflected in a result the caller already holds.
        /// </summary>
        public IEnumerable<SolidSolutionName> SolidSolutionNames => _solidSolutions.Select(ss => ss.NameTypeSafe);

        public IEnumerable<SolidSolutionName> SolidSolutionNamesEnabledByDefault => _solidSolutions.Where(ss => ss.DefaultState == SolidSolutionEntry.SolidSolutionDefaultState.Enabled).Select(ss => ss.NameTypeSafe).ToList();

        public HashSet<SolidSolutionName> SolidSolutionNamesForSpatialReduction => new HashSet<SolidSolutionName>(_solidSolutions.Where(ss => ss.SpatialReductionMineral).Select(ss => ss.NameTypeSafe));

        public HashSet<SolidSolutionName> SolidSolutionNamesForTraceAmounts => new  HashSet<SolidSolutionName>(_solidSolutions.Where(ss => ss.IsTrace).Select(ss => ss.NameTypeSafe));

        /// <summary>
        /// Blends the Mineral-level colours of the solid solution's minerals by averaging pairs in
        /// turn, so later minerals weigh more. Example with red values 100, 200, 50: (100+200)/2 =
        /// 150, then (150+50)/2 = 100, where a plain mean would give about 116.
        /// </summary>
        public Color SolidSolutionColour(SolidSolutionName solidSolution)
        {
            // The indexer throws for a name that has no entry, and Aggregate throws on a solid
            // solution with no minerals, so at least one mineral is required.
            var blend = MineralsBySolidSolutionName[solidSolution]
                .Select(entry => entry.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Mineral))
                .Aggregate((item1, item2) =>
                {
                    // Integer division truncates, for example (101 + 200) / 2 = 150. The alpha of
                    // the inputs is dropped because FromArgb with three arguments gives an opaque
                    // colour.
                    var redAverage = (item1.R + item2.R) / 2;
                    var greenAverage = (item1.G + item2.G) / 2;
                    var blueAverage = (item1.B + item2.B) / 2;
                    return Color.FromArgb(
                            redAverage,
                            greenAverage,
                            blueAverage);
                });
            return blend;
        }

        public IEnumerable<MineralDatabaseVariation> Variations => VariationsById.Values;

        /// <summary>
        /// Keyed by variation id. Several variations can share one ReferenceMineralEntry.
        /// </summary>
        public IReadOnlyDictionary<MineralVariationId, MineralDatabaseVariation> VariationsById { get; private set; }

        // May 2020 - noticed that Carbonatehydroxides (Aurichalcite) don't have a solid solution entry, and only aurichalcite entry, as endmember
        // but also has variations as endmembers (rosasite, aurichalcite and zincian malachite)
        // We need to know if we have all required variation members, the variations may belong to multiple minerals
        private bool AreAllSolidSolutionEndmembersPresent(SolidSolutionEntry solidSolution, IEnumerable<KeyValuePair<MineralVariationId, double>> endPointConcentrations)
        {
            // Returns true only when every mineral of the solid solution appears in the
            // composition through a measured variation and at least one of its variations has a
            // concentration of 0.00001 or more. Example: a solid solution with minerals P and Q,
            // given a composition that has only a variation of P, leaves Q in the difference and
            // returns false.
            var mineralsOfCompVariations = endPointConcentrations.Select(o => o.Key).ToList();
            var mineralsEntries = MineralsBySolidSolutionName[solidSolution.NameTypeSafe];
            // Unclassified and unmeasured variations are excluded before the mineral lookup, which
            // throws for any other variation id that is not loaded.
            var missingFromMineralEndMembers = mineralsOfCompVariations.Where(IsMeasuredVariation).Select(GetMineralEntry);

            // Except yields the solid solution's minerals that none of the measured variations map
            // to. Any leftover means an end member is absent from the composition.
            var differenceInEndmemberContent = mineralsEntries.Except(missingFromMineralEndMembers).ToList();

            if (differenceInEndmemberContent.Any())
            {
                return false;
            }

            // With all end members present, the result rests only on the concentration threshold.
            // The first variation found at 0.00001 or above ends the search with true.
            foreach (var mineralEntry in mineralsEntries)
            {
                var mineralVariations = GetMineralVariationId(mineralEntry);
                foreach (var mineralVariation in mineralVariations)
                {
                    var compositionsFound = endPointConcentrations
                        .Where(o => o.Key == mineralVariation)
                        .Where(o => o.Value >= 0.00001)
                        .ToList();
                    if (compositionsFound.Any())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Weights each entry's colour by its concentration and sums the weights without
        /// normalising them, so concentrations that sum to more or less than 1 brighten or darken
        /// the result. Example: 0.5 with red 200 plus 0.5 with red 100 gives red 150.
        /// </summary>
        public Color GetBlendedColour(IEnumerable<KeyValuePair<SolidSolutionCompositionalRangeId, CompositionResult>> mineralConcentrations)
        {
            // A null input and an empty one both produce opaque black.
            if (mineralConcentrations == null)
            {
                return Color.Black;
            }

            double r = 0;
            double g = 0;
            double b = 0;

            var no = 0;

            foreach (var mcPair in mineralConcentrations)
            {
                no++;

                // An id without a compositional range falls back to the blended colour of its
                // whole solid solution.
                var colour = mcPair.Key.CompositionalRange == null
                    ? SolidSolutionColour(mcPair.Key.SolidSolutionName)
                    : mcPair.Key.CompositionalRange.Colour;

                r += mcPair.Value.Concentration * colour.R;
                g += mcPair.Value.Concentration * colour.G;
                b += mcPair.Value.Concentration * colour.B;
            }
            if (no == 0)
            {
                return Color.Black;
            }
            // Clamping happens before the int cast, so overflowing sums are held in range rather
            // than wrapped by the cast.
            r = r.ClampAsPixelColourByte();
            g = g.ClampAsPixelColourByte();
            b = b.ClampAsPixelColourByte();
            
            return Color.FromArgb(255, (int)r, (int)g, (int)b); ;
        }


        /// <summary>
        /// Retrieve a mineral database entry with the specified id.
        /// Throws a <see cref="MineralEntryNotFoundException"/> if there is no DbEntry or Variation matching the specified id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="MineralEntryNotFoundException"></exception>
        public MineralDatabaseEntry GetMineralEntry(MineralId id)
        {
            // The unclassified id is answered from the dedicated entry, which MineralsById does
            // not contain.
            if (id == MineralId.Unclassified)
            {
                return UnclassifiedMineralDatabaseEntry;
            }
            if (!MineralsById.TryGetValue(id, out var mineralEntry))
            {
                throw new MineralEntryNotFoundException(id.AsUniqueString, "base");
            }
            return mineralEntry;
        }

        /// <summary>
        /// Retrieve a mineral database entry that belongs to the specified <see cref="MineralVariationId"/>.
        /// Throws a <see cref="MineralEntryNotFoundException"/> if there is no Variation matching the specified id
        /// </summary>
        /// <param name="mineralVariation"></param>
        /// <returns></returns>
        /// <exception cref="MineralEntryNotFoundException"></exception>
        public MineralDatabaseEntry GetMineralEntry(MineralVariationId mineralVariation)
        {
            // Resolves through the variation to its reference mineral, so two variations of one
            // mineral return the same entry.
            if (!VariationsById.TryGetValue(mineralVariation, out var variation))
            {
                throw new MineralEntryNotFoundException(mineralVariation.ToString(), "MineralVaration");
            }
            return variation.ReferenceMineralEntry;
        }

        public SolidSolutionCompositionalRangeDefinition BackgroundMineralDefinition { get; private set; }

        public IMineralEndMemberClamp MineralEndmemberClamp { get; private set; }

        /// <summary>
        /// Matches the range's name at the chosen reporting level against the description, ignoring
        /// case with invariant culture. Example: "calcite" matches a stored "Calcite".
        /// </summary>
        public IEnumerable<CompositionalRangeEntry> GetSolidSolutionsAtReportingLevel(string description,
            MineralDatabaseHierarchy.ReportingLevel level)
        {
            return CompositionalRangesById.Values.Where(entry => entry.Name[level].Equals(description, StringComparison.InvariantCultureIgnoreCase)).ToList();
        }

        public IEnumerable<CompositionalRangeEntry> GetCompositionlalRanges(IEnumerable<SolidSolutionCompositionalRangeId> ids)
        {
            // The indexer throws KeyNotFoundException for any id not in CompositionalRangesById.
            // The result is built straight away, so the exception surfaces inside this call.
            return ids.Select(id => CompositionalRangesById[id]).ToList();
        }

        public IEnumerable<SolidSolutionCompositionalRangeId> GetMineralsInSolidSolutions(IEnumerable<SolidSolutionName> solidSolutions)
        {
            // Flattens the range ids of each named solid solution. A name with no compositional
            // range definition throws KeyNotFoundException.
            return solidSolutions.SelectMany(ss => SolidSolutionCompositionalRangeIds[ss]).ToList();
        }

        // May 2020 - had to create this method due to change in nbt mineral db format.
        // there ia a mineral, Delafossite-CuCrO2, correct composition is Delafossite-CuCrO2 * 0.6, and Delafossite-CuCrO2 has endmembers:
        // Mcconnellite-CuCrO2 (variation) and Mcconnellite-Cuins2 (variation). The bug is that it is also an end member of the solid solution Cuprite (Delafossite) CuIns2 * (1-0.6)
        // Suddenly we have a bug whereby 60% of our abundence mass is correctly classified as delafossite-cucro2, but then becomes unclassified, as the mcconnellite-cucrO2 is considered a 100% member of the Cuprite (Delafossite) solid solution with composition 1
        // so instead of the classification being {delafossite: 60%, unclassified: 40%} it is {CuPrite-Cuins2: 100%}
        // We get around this as follows:
        // For each solid solution A in the composition
        // - For each solid solution B in the composition before A
        // - - For each mineral M in solid solution A
        // - - - If A also exists in solid solution B - that is, if it appears twice in the calculation
        // - - - - reduce the total detected amount of that mineral by 50%
        private (Dictionary<MineralVariationId, double> unprocessedMineralVariations, List<SolidSolutionEntry> solidSolutions) DetectAndProcessSharedEndMembersBetweenMultipleSolidSoultionsInComposition(IEnumerable<KeyValuePair<MineralVariationId, double>> rawMineralVariationCompositions)
        {
            // Candidates are ordered, and a shared mineral is halved once for every pair of
            // candidates that both contain it. For a mineral in candidates 0, 1 and 2 the pairs
            // (1,0), (2,0) and (2,1) each halve it, so 0.8 becomes 0.1.
            var possibleSolidSolutions = SolidSolutionsEncompassingClassification(rawMineralVariationCompositions);
            // The composition is copied into a new dictionary, so the halving never writes to the
            // caller's data. ToDictionary throws if the input repeats a variation id.
            var unprocessedMineralVariations = rawMineralVariationCompositions.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Starts at 1 because candidate 0 has no earlier candidate to share minerals with.
            for (var i = 1; i < possibleSolidSolutions.Count; i++)
            {
                var solidSolutionA = possibleSolidSolutions[i];
                foreach (var mineralA in MineralsBySolidSolutionName[solidSolutionA.NameTypeSafe])
                {
                    for (var k = 0; k < i; k++)
                    {
                        var solidSolutionB = possibleSolidSolutions[k];
                        foreach (var mineralB in MineralsBySolidSolutionName[solidSolutionB.NameTypeSafe])
                        {
                            if (mineralA == mineralB)
                            {
                                // Every variation of the shared mineral that appears in the
                                // composition is halved. Variations absent from the composition
                                // are skipped instead of being added.
                                GetMineralVariationId(mineralA).ToList().ForEach(
                                    variationId =>
                                    {
                                        // Just cut it in half? idk
                                        if (unprocessedMineralVariations.ContainsKey(variationId))
                                        {
                                            unprocessedMineralVariations[variationId] /= 2;
                                        }
                                    });
                            }
                        }
                    }
                }
            }
            // The halved composition is returned together with the candidate list, so callers
            // reuse the same candidates without recomputing them.
            return (unprocessedMineralVariations, possibleSolidSolutions);
        }

        /// <summary>
        /// Compute the percentage of the provided solid solution within the list of provided
        /// composition results.
        /// </summary>
        /// <param name="solidSolution"></param>
        /// <param name="rawMineralVariationCompositions"></param>
        /// <param name="clampCompositionsNearEndMembers"></param>
        /// <returns></returns>
        public double ProportionOfSolidSolution(SolidSolutionName solidSolution, IEnumerable<KeyValuePair<MineralVariationId, double>> rawMineralVariationCompositions, bool clampCompositionsNearEndMembers)
        {
            // Proportions are always taken after the shared end members have been halved, so an
            // overlapping mineral does not count in full towards both solid solutions.
            var (processedMineralVariations, possibleSolidSolutions) = DetectAndProcessSharedEndMembersBetweenMultipleSolidSoultionsInComposition(rawMineralVariationCompositions);


            // works out the total percentage of composition within the ss
            var solidSolutionCompositionAssignments = possibleSolidSolutions
                .Select(ss => new
                {
                    solidSolutionEntry = ss,
                    percentage = processedMineralVariations
                        .Where(mc =>
                        {
                            var mineralId = mc.Key;
                            var mineralEntry = GetMineralEntry(mc.Key);
                            return MineralsBySolidSolutionName[ss.NameTypeSafe].Contains(mineralEntry);
                        })
                        .Sum(mc => mc.Value)
                }).ToList();

            var total = solidSolutionCompositionAssignments.Sum(o => o.percentage);

            // Dividing by the sum over all candidates means the proportions of all candidates add
            // up to 1 whenever that sum is non-zero.
            return solidSolutionCompositionAssignments.FirstOrDefault(o => o.solidSolutionEntry.NameTypeSafe == solidSolution).percentage / total;

        }

        /// <summary>
        /// Can be used to reset the mineral database state
        /// </summary>
        /// <param name="solidSolutions"></param>
        /// <param name="solidSolutionCompositionalRangeDatabaseEntries"></param>
        /// <param name="variations"></param>
        /// <param name="maxCustomPropertyValues"></param>
        /// <param name="unclassifiedColor"></param>
        /// <param name="unclassifiedDensity"></param>
        /// <param name="unknownMineral"></param>
        /// <param name="background"></param>
        /// <param name="recipeId"></param>
        /// <param name="compositionalRangeAssays"></param>
        /// <param name="sumSpectraMetadata"></param>
        public void ReInitialise(
            IReadOnlyList<ISolidSolution> solidSolutions,
            IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRangeDatabaseEntries,
            IReadOnlyList<MineralDatabaseVariation> variations,
            Dictionary<string, double> maxCustomPropertyValues,
            Color unclassifiedColor,
            double unclassifiedDensity,
            MineralId unknownMineral,
            SolidSolutionCompositionalRangeDefinition background,
            RecipeId recipeId,
            IReadOnlyList<CompositionalRangeAssay> compositionalRangeAssays,
            IReadOnlyList<SumSpectrumMetadata> sumSpectraMetadata)
        {
            // The unclassified entry has to exist before MineralsBySolidSolutionName is built,
            // because that lookup includes it under SolidSolutionName.Unclassified.
            UnclassifiedMineralId = unknownMineral;
            UnclassifiedMineralDatabaseEntry = CreateDatabaseEntryForUnknownMineral(unknownMineral, unclassifiedColor, unclassifiedDensity);

            // MineralsById must be in place before the membership check and the solid-solution
            // construction, since both read it.
            MineralsById = BuildMineralDatabaseEntryLookup(variations);

            // Loading stops with an ArgumentException when any variation's reference mineral is an
            // end member of no solid solution. That guarantee is what lets the end-member lookup
            // be indexed without a key check later.
            ThrowIfAnyMineralsDoNotBelongToAtLeastOneSolidSolution(solidSolutions, variations, MineralsById);

            // Not async due to major dependency between collections
            _solidSolutions = ConstructSolidSolutionEntries(solidSolutions, recipeId, MineralsById);
            // Built from the constructed entries, so it only holds minerals that were found in
            // MineralsById.
            _solidSolutionEntriesByMineralId = BuildSolidSolutionLookupByEndMember(_solidSolutions);

            // Keeps one definition per solid solution name, the one with the most mineral
            // vertices. The ids built from it feed the enable flags.
            SolidSolutionCompositionalRanges = ConstructSolidSolutionStuff(solidSolutionCompositionalRangeDatabaseEntries);
            SolidSolutionCompositionalRangeIds = BuildSolidSolutionEntryLookup(SolidSolutionCompositionalRanges);
            // Must come before the range entries are built, because their colours, names and
            // sequence numbers read this lookup.
            MineralsBySolidSolutionName = BuildSolidSolutionMIneralEntryLookup(_solidSolutions, UnclassifiedMineralDatabaseEntry);
            // Density for the unclassified range reads UnclassifiedDensity, so it is assigned
            // before the ranges are built.
            UnclassifiedDensity = unclassifiedDensity;
            // Built from every definition supplied, not only the one kept per name above, so
            // ranges of a definition that lost the vertex-count comparison still get entries.
            CompositionalRangesById = BuildCompositionalRangeDefinitions(solidSolutionCompositionalRangeDatabaseEntries, compositionalRangeAssays, sumSpectraMetadata, MineralsById);
          
            // VariationsById is not read by any of the builders above, so assigning it late is
            // safe. ToDictionary throws if two variations share an id.
            VariationsById = variations.ToDictionary(v => v.Id);
            MaxCustomPropertyValues = maxCustomPropertyValues;
            UnclassifiedColour = unclassifiedColor;
            UnclassifiedDensity = unclassifiedDensity;

            // Runs last among the lookups because it reads both the range ids and the
            // solid-solution list. The enable flags themselves come from the range objects passed
            // in, so they carry over from the input.
            RebuildEnabledSolidSolutions();

            BackgroundMineralDefinition = background;
        }
        /// <summary>
        /// For each solid solution name, keeps the definition with the most mineral vertices; on a
        /// tie the first one seen wins. Example: definitions with 2, 3 and then 3 vertices keep the
        /// first 3-vertex definition.
        /// </summary>
        private static Dictionary<SolidSolutionName, SolidSolutionCompositionalRangeDefinition> ConstructSolidSolutionStuff(
            IEnumerable<SolidSolutionCompositionalRangeDefinition> entries)
        {
            var results = new Dictionary<SolidSolutionName, SolidSolutionCompositionalRangeDefinition>();

            foreach (var definition in entries)
            {
                var name = definition.SolidSolution.NameTypeSafe;
                var candidateProxies = definition;
                // A new definition replaces the stored one only when it has strictly more
                // vertices.
                if (results.TryGetValue(name, out var proxy))
                {
                    var existingNumberOfEndMembers = proxy.MineralVertices.Count;
                    if (definition.MineralVertices.Count <= existingNumberOfEndMembers)
                    {
                        continue;
                    }

                    results.Remove(name);
                }

                results.Add(name, candidateProxies);
            }

            return results;
        }

        /// <summary>
        /// Gets the compositional range definition used to represent unclassfied minerals.
        /// </summary>
        public CompositionalRangeEntry UnclassifiedCompositionalRangeEntry =>
            CompositionalRangesById[SolidSolutionCompositionalRangeId.Unclassified];


        public bool SolidSolutionIsEnabledByDefault(SolidSolutionName solidSolutionName)
        {
            // Compares the default state of the solid solution with the given name.
            // SingleOrDefault throws if two solid solutions share that name.
            return _solidSolutions.SingleOrDefault(ss => ss.NameTypeSafe == solidSolutionName).DefaultState ==
                   SolidSolutionEntry.SolidSolutionDefaultState.Enabled;
        }

        /// <summary>
        /// Find the mineral that owns the specified variation.
        /// </summary>
        /// <param name="variationId"></param>
        /// <returns></returns>
        public MineralId GetMineralId(MineralVariationId variationId)
        {
            // The unclassified and unmeasured variation ids map to their matching special mineral
            // ids without a lookup. Any other id must be in VariationsById, or the indexer throws.
            if (variationId == MineralVariationId.Unclassified)
            {
                return MineralId.Unclassified;
            }
            if (variationId == MineralVariationId.Unmeasured)
            {
                return MineralId.Unmeasured;
            }

            return VariationsById[variationId].ReferenceMineralEntry.Id;
        }

        /// <summary>
        /// Converts the specified collection of mixed mineral variation proportions (ie: Malachite (US), Malachite(CyberMin), etc.) to standard reference
        /// proportions (ie Malachite Cu2(CO3)(OH)2), by lumping durplicate mineral entries together, but only if all variations are
        /// enabled in the <see cref="DisabledMineralCollection"/>. Because of the way by which the endmemember concentrations are computed within the <see cref="MaterialsClassificationService"/>,
        /// all endmember concentrations are normalised to sum to 1.0 before classification (thus taking the disabled mineral collection into account).
        /// This function is therefore unneccessary when such computations have been performed.
        /// </summary>
        /// <param name="mineralProportions"></param>
        public Dictionary<MineralId, double> GroupVariationsByMineralId(
            IEnumerable<KeyValuePair<MineralVariationId, double>> mineralProportions)
        {
            // Sums the proportions of variations that share a mineral. Example: two variations of
            // one mineral at 0.2 and 0.3 become a single 0.5 entry. Unclassified and unmeasured
            // variations group under their special mineral ids.
            return mineralProportions.GroupBy(kvp => GetMineralId(kvp.Key)).ToDictionary(group => group.Key,
                group => group.Sum(g => g.Value));

        }
        /// <summary>
        /// Finds all solid solutions contained within the specified zero or more components that are enabled in the disabled mineral collection.
        /// Ie: if the classification contains CaCO3 and UnmeasuredMineral the unmeasured mineral is ignored because enabled mineral entries
        /// are NOT considered assay data.
        ///
        /// Spec: NMISSUE-1394
        /// </summary>
        /// <param name="classification"></param>
        /// <returns></returns>
        public List<SolidSolutionEntry> SolidSolutionsEncompassingClassification(IEnumerable<KeyValuePair<MineralVariationId, double>> classification)
        {
            // Candidates are first gathered through the end-member lookup, then kept only if they
            // are enabled and pass the end-member presence test. The list order decides which
            // candidate counts as earlier in the shared-end-member halving.
            var allMineralVariationIds = classification.Select(row => row.Key).ToList();

            var solidSolutions = FindPossibleSolidSolutionsInComposition(allMineralVariationIds);

            // Reads the set at call time, so the filter follows the current enable flags.
            var enabledSolidSolutions = EnabledSolidSolutions;

            var filtered = 
                            solidSolutions
                .Where(ss => enabledSolidSolutions.Contains(ss))
                .Where(ss => AreAllSolidSolutionEndmembersPresent(ss, classification)).ToList();
            return filtered;
        }

        private List<SolidSolutionEntry> FindPossibleSolidSolutionsInComposition(List<MineralVariationId> mineralVariationIds)
        {
            // A solid solution reached from several variations is listed once. The pairing with
            // the variation is dropped straight away and only the entry is kept.
            return mineralVariationIds
                .Where(IsMeasuredVariation)
                .SelectMany(m =>
                {
                    // GetMineralEntry throws for a variation id that is not loaded.
                    var mineralId = GetMineralEntry(m).Id;
                    // Every mineral reached here must be in the end-member lookup, which the load
                    // check guarantees for variations; the unclassified and unmeasured variations
                    // are skipped above.
                    return _solidSolutionEntriesByMineralId[mineralId].Select(ss => new
                    {
                        SolidSolutionEntry = ss,
                        m
                    });
                })
                .Select(s => s.SolidSolutionEntry)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The two special variation ids stand for no real mineral, so they are never mapped to
        /// solid solutions or checked as end members.
        /// </summary>
        private static bool IsMeasuredVariation(MineralVariationId id)
        {
            return id != MineralVariationId.Unclassified && id != MineralVariationId.Unmeasured;
        }

        /// <summary>
        /// Gets the colour associated with unclassified minerals.
        /// </summary>
        public Color UnclassifiedColour { get; private set; }

        /// <summary>
        /// Gets the density associated with unclassified minerals.
        /// </summary>
        public double UnclassifiedDensity { get; private set; }

        /// <summary>
        /// The order matters. Mineral colours are updated first so that SolidSolutionColour, which
        /// reads them, returns the new colours when the ranges are refreshed, and the unclassified
        /// update runs last so its colour and density overwrite whatever the range pass set on the
        /// unclassified range.
        /// </summary>
        public void UpdateColoursAndProperties(
            IReadOnlyList<MineralDatabaseVariation> mineralDatabaseVariations,
            IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRanges,
            Color unclassifiedColour,
            double unclassifiedDensity)
        {
            CopyMineralDatabaseEntries(mineralDatabaseVariations);
            CopyCompositionalRangeEntries(solidSolutionCompositionalRanges);
            UpdateUnclassifiedEntry(unclassifiedDensity, unclassifiedColour);
        }

        /// <summary>
        /// Refreshes the entries that already exist in place. A subrange whose id has no entry is
        /// skipped rather than added, so new ranges need ReInitialise.
        /// </summary>
        private void CopyCompositionalRangeEntries(IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRanges)
        {
            foreach (var definition in solidSolutionCompositionalRanges)
            {
                var solidSolutionName = definition.SolidSolution.Name;
                var solidSolutionColour = SolidSolutionColour(definition.SolidSolution.NameTypeSafe);
                var minerals = MineralsBySolidSolutionName[definition.SolidSolution.NameTypeSafe];

                // First throws for a solid solution with no minerals. The first mineral supplies
                // the Class and Type colours for every subrange.
                var exampleEndMemberUsedForClassification = minerals.First();

                string className = exampleEndMemberUsedForClassification.GetLabelAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Class).Name;
                var type = exampleEndMemberUsedForClassification.GetLabelAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Type).Name;

                var classColour = exampleEndMemberUsedForClassification.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Class);
                var typeColour = exampleEndMemberUsedForClassification.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Type);

                foreach (var subrange in definition.CompositionalRanges)
                {
                    var compositionalRangeColour = subrange.Colour;

                    // Compute density
                    var density = subrange.EntireRangeFlag
                        ? ComputeAverageDensityFromEndMembers(definition.SolidSolution.EndMembers, MineralsById)
                        : ComputeAverageDensityForCompositionalSubrangeWithinSolidSolution(subrange, definition.SolidSolution.EndMembers, MineralsById); 

                    var sequenceNumber = GenerateSequenceNumberForCompositionalRangeEntry(definition, subrange);
                    if (!CompositionalRangesById.TryGetValue(subrange.GetTypeSafeId, out var compositionalRangeEntry))
                    {
                        continue;
                    }
                    compositionalRangeEntry.UpdateColoursAndProperties(
                        classColour,
                        typeColour,
                        solidSolutionColour,
                        compositionalRangeColour,
                        density,
                        sequenceNumber);
                }
            }
        }

        private void CopyMineralDatabaseEntries(IReadOnlyList<MineralDatabaseVariation> mineralDatabaseVariations)
        {   
            // Colours, custom properties and assays are keyed by label strings, and a later
            // variation overwrites an earlier one with the same label. Every mineral sharing a
            // label therefore takes the values of the last variation that carried it.
            var levelByClass = new Dictionary<string, Color?>();
            var levelByType = new Dictionary<string, Color?>();
            var levelByMineral = new Dictionary<string, Color?>();
            var levelBySpecies = new Dictionary<string, Color?>();
            var customPropertiesBySpecies = new Dictionary<string, Dictionary<string, CustomMineralProperty>>();
            var elementsBySpecies = new Dictionary<string, IReadOnlyDictionary<QSElement, double>>();
            foreach (var mineralDatabaseVariation in mineralDatabaseVariations)
            {
                var mineralDatabaseEntry = mineralDatabaseVariation.ReferenceMineralEntry;
                levelByClass[mineralDatabaseEntry.Class] = mineralDatabaseEntry.Colour[MineralDatabaseHierarchy.ClassificationLevel.Class];
                levelByType[mineralDatabaseEntry.Group] = mineralDatabaseEntry.Colour[MineralDatabaseHierarchy.ClassificationLevel.Type];
                levelByMineral[mineralDatabaseEntry.Mineral] = mineralDatabaseEntry.Colour[MineralDatabaseHierarchy.ClassificationLevel.Mineral];
                levelBySpecies[mineralDatabaseEntry.Species] = mineralDatabaseEntry.Colour[MineralDatabaseHierarchy.ClassificationLevel.Species];
                customPropertiesBySpecies[mineralDatabaseEntry.Species] = mineralDatabaseEntry.CustomProperties;
                elementsBySpecies[mineralDatabaseEntry.Species] = mineralDatabaseEntry.ElementalAssay;
            }

            // Only minerals already in the database are updated. Minerals present only in the new
            // variations are not added.
            foreach (var mineralDatabaseEntry in Minerals)
            {
                mineralDatabaseEntry.Update
                (
                    levelByClass.GetOrDefault(mineralDatabaseEntry.Class),
                    levelByType.GetOrDefault(mineralDatabaseEntry.Group),
                    levelByMineral.GetOrDefault(mineralDatabaseEntry.Mineral),
                    levelBySpecies.GetOrDefault(mineralDatabaseEntry.Species),
                    customPropertiesBySpecies.GetOrDefault(mineralDatabaseEntry.Species),
                    elementsBySpecies.GetOrDefault(mineralDatabaseEntry.Species)
                );
            }
        }

        private void UpdateUnclassifiedEntry(double unclassifiedDensity, Color unclassifiedColour)
        {
            // Update the unclassified entries!
            UnclassifiedColour = unclassifiedColour;
            UnclassifiedDensity = unclassifiedDensity;
                
            // The unclassified solid solution's first mineral gets the new density. ReInitialise
            // stores the unclassified entry itself there, and this step also keeps any other entry
            // placed first in that list in step.
            if (MineralsBySolidSolutionName.TryGetValue(SolidSolutionName.Unclassified, out var unmeasuredMinerals))
            {
                var unmeasuredMineral = unmeasuredMinerals.FirstOrDefault();
                if (unmeasuredMineral != null)
                {
                    unmeasuredMineral.Density = unclassifiedDensity;
                }
            }
            UnclassifiedMineralDatabaseEntry.Density = unclassifiedDensity;

            // Colour is set at all four levels with sequence number int.MaxValue, and this is
            // skipped when no unclassified range was loaded.
            if (CompositionalRangesById.TryGetValue(SolidSolutionCompositionalRangeId.Unclassified, out var unclassifiedEntry))
            {
                unclassifiedEntry.UpdateColoursAndProperties(unclassifiedColour, unclassifiedColour,
                    unclassifiedColour, unclassifiedColour, unclassifiedDensity, int.MaxValue);
            }
        }

        public SolidSolutionEntry GetSolidSolution(SolidSolutionName name)
        {
            // Returns null when no solid solution has that name.
            return _solidSolutions.FirstOrDefault(ss => ss.NameTypeSafe.Equals(name));
        }

        public IEnumerable<MineralVariationId> GetMineralVariationId(MineralDatabaseEntry entry)
        {
            // Scans every variation on each call and is evaluated lazily. The result lists every
            // variation whose reference mineral has the same Id as the entry.
            return VariationsById.Where(kvp => kvp.Value.ReferenceMineralEntry.Id == entry.Id).Select(kvp => kvp.Key);
        }

        public bool TryGetMineralId(Guid rawMineralGuid, out MineralId mineralId)
        {
            // Scans all mineral ids linearly and returns false when none has the given Guid.
            mineralId = MineralsById.Keys.FirstOrDefault(m => m.AsGuid == rawMineralGuid);
            return mineralId != null;
        }

        public CompositionalRangeEntry TryGetCompositionalRangeEntry(Guid rawGuid)
        {
            // Matches on the Guid of the range object inside each key and returns the first match,
            // or null when there is none.
            var matches = CompositionalRangesById.Keys.Where(m => m.CompositionalRange.Id == rawGuid);
            if (matches.Any())
            {
                return CompositionalRangesById[matches.First()];
            }
            return null;
        }

        public Dictionary<SolidSolutionName, double> GetSolidSolutionProportions(IEnumerable<KeyValuePair<MineralVariationId, double>> rawVariationComposition)
        {
            // Proportions are computed once per candidate, and each call repeats the whole
            // candidate search and halving. The values add up to 1 across the returned names
            // whenever the candidates' total is non-zero.
            return SolidSolutionsEncompassingClassification(rawVariationComposition)
                .Select(ss => ss.NameTypeSafe)
                .ToList()
                .ToDictionary(solidSolutionName => solidSolutionName, solidSolutionName => ProportionOfSolidSolution(solidSolutionName, rawVariationComposition, true));
        }


        public IEnumerable<SolidSolutionEntry> GetSolidSolutionsForEndMember(MineralId mineralId)
        {
            // The indexer throws KeyNotFoundException for a mineral that is an end member of no
            // solid solution.
            return  _solidSolutionEntriesByMineralId[mineralId];
        }

        private static Dictionary<MineralId, List<SolidSolutionEntry>> BuildSolidSolutionLookupByEndMember(
            List<SolidSolutionEntry> solidSolutions)
        {
            // Flattens solid solution and mineral pairs and groups them by mineral id, so a
            // mineral contained in two solid solutions maps to a list of both.
            return solidSolutions
                .SelectMany(ss =>
                    ss.ContainedMinerals.Select(m => new
                    {
                        MineralId = m.Id,
                        SolidSolutionEntry = ss
                    }))
                .GroupBy(o => o.MineralId)
                .ToDictionary(n => n.Key, n => n.Select(z => z.SolidSolutionEntry).ToList());
        }

        /// <summary>
        /// Generates a <see cref="MineralDatabaseEntry"/> for an unknown mineral of a particular density and colour.
        /// </summary>
        /// <param name="unknownMineral"></param>
        /// <param name="unclassifiedMineralColour"></param>
        /// <param name="unknownMineralDensity"></param>
        /// <returns></returns>
        public static MineralDatabaseEntry CreateDatabaseEntryForUnknownMineral(MineralId unknownMineral, Color unclassifiedMineralColour, double unknownMineralDensity)
        {
            // The only custom property is Density, and the same colour is used at all four
            // hierarchy levels.
            var customProperties = new Dictionary<string, CustomMineralProperty> { { "Density", new DensityMineralProperty(unknownMineralDensity) } };
            return new MineralDatabaseEntry(
                unknownMineral, int.MaxValue, "Unknown", "Unknown", "Unknown", "Unknown",
                unclassifiedMineralColour,
                unclassifiedMineralColour,
                unclassifiedMineralColour,
                unclassifiedMineralColour,
                customProperties,
                new Dictionary<QSElement, double>(),
                null,
                false,
                false
            );
        }


        private static IReadOnlyDictionary<MineralId, MineralDatabaseEntry> BuildMineralDatabaseEntryLookup(IReadOnlyList<MineralDatabaseVariation> variations)
        {
            // ToHashSet collapses variations that share one reference entry object. ToDictionary
            // still throws if two different entry objects carry the same Id.
            return variations.Select(v => v.ReferenceMineralEntry).ToHashSet().ToDictionary(x => x.Id, x => x);
        }

        private static void ThrowIfAnyMineralsDoNotBelongToAtLeastOneSolidSolution(IReadOnlyList<ISolidSolution> solidSolutions, IReadOnlyList<MineralDatabaseVariation> variations, IReadOnlyDictionary<MineralId, MineralDatabaseEntry> mineralsById)
        {
            // Compares the reference minerals' ids with the union of all end-member ids across the
            // solid solutions.
            var distinctVariationReferenceIds = variations.Select(v => v.ReferenceMineralEntry.Id).Distinct()
                .OrderBy(s => s.AsUniqueString).ToList();
            var endMemberMineralGuids = solidSolutions.SelectMany(m => m.EndMembers).Distinct().ToHashSet();

            var unassignedEntries = distinctVariationReferenceIds.Where(rawMineralGuid => !endMemberMineralGuids.Contains(rawMineralGuid)).ToList();
            if (unassignedEntries.Any())
            {
                var entries = unassignedEntries.Select(id => mineralsById[id]).ToList();
                throw new ArgumentException("All minerals must belong to at least one solid solution", "entries");
            }
        }

        /// <summary>
        /// Construct a lookup containing the list of mineral variations that comprises
        /// the specified solid solution.
        /// </summary>
        /// <param name="solidSolutionCompositionalRanges"></param>
        /// <returns></returns>
        private static IDictionary<SolidSolutionName, List<SolidSolutionCompositionalRangeId>> BuildSolidSolutionEntryLookup(IDictionary<SolidSolutionName, SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRanges)
        {
            
            // One range id per compositional range of each kept definition, paired with the solid
            // solution name.
            return solidSolutionCompositionalRanges

                .ToDictionary(kvp => kvp.Key,
                    kvp => kvp.Value.CompositionalRanges.Select(cr => new SolidSolutionCompositionalRangeId(kvp.Key, cr)).ToList());
        }

        private static Dictionary<SolidSolutionName, IReadOnlyList<MineralDatabaseEntry>> BuildSolidSolutionMIneralEntryLookup(List<SolidSolutionEntry> solidSolutions, MineralDatabaseEntry unclassifiedMineralDatabaseEntry)
        {
            
            // ToDictionary throws if two solid solutions share a name. The unclassified name is
            // then set to a list holding only the unclassified entry, replacing any loaded solid
            // solution of that name.
            var result = solidSolutions
                .ToDictionary(o => o.NameTypeSafe, o => o.ContainedMinerals);
            result[SolidSolutionName.Unclassified] = new List<MineralDatabaseEntry> { unclassifiedMineralDatabaseEntry };
            return result;
        }

        public IDictionary<SolidSolutionName, SolidSolutionCompositionalRangeDefinition> SolidSolutionCompositionalRanges { get; private set; }

        public IDictionary<SolidSolutionName, List<SolidSolutionCompositionalRangeId>> SolidSolutionCompositionalRangeIds { get; private set; }

        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionalRangeEntry> CompositionalRangesById { get; private set; }

        public Dictionary<string, double> MaxCustomPropertyValues { get; private set; }

        private IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionalRangeEntry> BuildCompositionalRangeDefinitions(
            IReadOnlyList<SolidSolutionCompositionalRangeDefinition> solidSolutionCompositionalRangeDatabaseEntries,
            IReadOnlyList<CompositionalRangeAssay> compositionalRangeAssays,
            IReadOnlyList<SumSpectrumMetadata> sumSpectraMetadata,
            IReadOnlyDictionary<MineralId, MineralDatabaseEntry> mineralsById)
        {
            // A later definition producing an id already seen overwrites the earlier entry.
            var results = new Dictionary<SolidSolutionCompositionalRangeId, CompositionalRangeEntry>();
            
            foreach (var definition in solidSolutionCompositionalRangeDatabaseEntries)
            {
                // ToList forces the lazy iterator here, while the lookups it reads are already in
                // place.
                var compositionalRangeDefinitionEntries = BuildCompositionalRangeEntries(definition, compositionalRangeAssays, sumSpectraMetadata, mineralsById).ToList();
                foreach (var compositionalRangeEntry in compositionalRangeDefinitionEntries)
                {
                    results[compositionalRangeEntry.Id] = compositionalRangeEntry;
                }
            }

            return results;
        }

        /// <summary>
        /// Yields one entry per subrange, and all subranges share the same names, class, type and
        /// solid-solution colours and custom properties. The iterator is lazy, so the lookups it
        /// reads must be set before it is enumerated.
        /// </summary>
        private IEnumerable<CompositionalRangeEntry> BuildCompositionalRangeEntries(
            SolidSolutionCompositionalRangeDefinition definition,
            IReadOnlyList<CompositionalRangeAssay> assays,
            IReadOnlyList<SumSpectrumMetadata> sumSpectraMetadata,
            IReadOnlyDictionary<MineralId, MineralDatabaseEntry> mineralsById)
        {
            var solidSolutionName = definition.SolidSolution.Name;
            var solidSolutionColour = SolidSolutionColour(definition.SolidSolution.NameTypeSafe);
            var minerals = MineralsBySolidSolutionName[definition.SolidSolution.NameTypeSafe];
            // First throws when the solid solution has no minerals.
            var exampleEndMemberUsedForClassification = minerals.First();

            var className = exampleEndMemberUsedForClassification.GetLabelAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Class).Name;
            var type = exampleEndMemberUsedForClassification.GetLabelAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Type).Name;
            var classColour = exampleEndMemberUsedForClassification.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Class);
            var typeColour = exampleEndMemberUsedForClassification.GetColourAtLevel(MineralDatabaseHierarchy.ClassificationLevel.Type);

            var isUnclassifiedDefinition = definition.SolidSolution.NameTypeSafe == SolidSolutionName.Unclassified;

            foreach (var subrange in definition.CompositionalRanges)
            {
                var compositionalRangeId = subrange.GetTypeSafeId;
                var compositionalRangeName = subrange.GetTypeSafeId.AsFriendlyString();
                var compositionalRangeColour = subrange.Colour;

                var name = new Dictionary<MineralDatabaseHierarchy.ReportingLevel, string>()
                {
                    {MineralDatabaseHierarchy.ReportingLevel.Class, className},
                    {MineralDatabaseHierarchy.ReportingLevel.Type, type},
                    {MineralDatabaseHierarchy.ReportingLevel.SolidSolution, solidSolutionName},
                    {MineralDatabaseHierarchy.ReportingLevel.CompositionalRange, compositionalRangeName}
                };
                var colour = new Dictionary<MineralDatabaseHierarchy.ReportingLevel, Color>()
                {
                    { MineralDatabaseHierarchy.ReportingLevel.Class, classColour},
                    { MineralDatabaseHierarchy.ReportingLevel.Type, typeColour},
                    { MineralDatabaseHierarchy.ReportingLevel.SolidSolution, solidSolutionColour},
                    { MineralDatabaseHierarchy.ReportingLevel.CompositionalRange, compositionalRangeColour}
                };

                // The end-member properties are combined again for every subrange, giving each
                // entry its own dictionary with identical contents.
                var customProperties = PopulateCustomPropertiesForCompositionalRangeFromEndMembers(minerals);


                // Compute density.
                double density = double.NaN;
                // Density is chosen in order: the unclassified density for the unclassified
                // definition, otherwise the first sum spectrum metadata for the subrange, and
                // finally the end-member average when no metadata exists or its density is NaN.
                if (isUnclassifiedDefinition)
                {
                    density = UnclassifiedDensity;
                }
                else
                {
                    // Lookup a sum spectrum metadata to retrieve a density value.
                    var sumSpectra = sumSpectraMetadata.Where(a => a.CompositionalRangeId == subrange.Id);
                    if (sumSpectra.Any())
                    {
                        density = sumSpectra.First().Density;
                    }

                    if (double.IsNaN(density))
                    {
                        density = subrange.EntireRangeFlag
                            ? ComputeAverageDensityFromEndMembers(definition.SolidSolution.EndMembers, mineralsById)
                            : ComputeAverageDensityForCompositionalSubrangeWithinSolidSolution(subrange, definition.SolidSolution.EndMembers, mineralsById);
                    }
                }


                var sequenceNumber = GenerateSequenceNumberForCompositionalRangeEntry(definition, subrange);

                // Map assays to correct compositional range
                var compositionalRangeAssays = assays
                    .Where(a => a.CompositionalRangeId == subrange.Id)
                    .ToDictionary(ssa => QSPeriodicTable.GetElement(ssa.AtomicNumber), ssa => ssa.Percentage / 100.0);

                var entry = new CompositionalRangeEntry(
                    compositionalRangeId,
                    name,
                    colour,
                    customProperties,
                    compositionalRangeAssays,
                    density,
                    sequenceNumber
                );
                yield return entry;
            }
        }

        /// <summary>
        /// Computes the density of a compositional subrange as the average density of the
        /// end members of the solid solution containing it.
        /// </summary>
        /// <param name="subrange"></param>
        /// <param name="endMembers"></param>
        /// <param name="mineralsById"></param>
        /// <returns></returns>
        private static double ComputeAverageDensityForCompositionalSubrangeWithinSolidSolution(CompositionalRange subrange, IReadOnlyList<MineralId> endMembers, IReadOnlyDictionary<MineralId, MineralDatabaseEntry> mineralsById)
        {
            // Returns the same value as the entire-range average; the subrange does not change the
            // result.
            var density = ComputeAverageDensityFromEndMembers(endMembers, mineralsById);
            return density;
        }

        /// <summary>
        /// Averages the densities of the end members found in the lookup and skips ids that are
        /// missing. Example: densities 2.0 and 4.0 give 3.0, and no end member found gives 0.0.
        /// </summary>
        private static double ComputeAverageDensityFromEndMembers(IReadOnlyList<MineralId> endMembers, IReadOnlyDictionary<MineralId, MineralDatabaseEntry> mineralsById)
        {
            var total = 0.0;
            var count = 0;
            foreach (var id in endMembers)
            {
                if (mineralsById.TryGetValue(id, out var entry))
                {
                    total += entry.Density;
                    count++;
                }
            }

            if (count > 0)
            {
                return total / count;
            }
            return 0.0;
        }

        /// <summary>
        /// Runs a basic is-boolean is-double?? test to determine if the custom property is a bool or a double. Numeric properties
        /// are averaged and boolean properties combined across the end members; other properties are skipped.
        /// Handles <see cref="CustomNumericMineralProperty"/> and <see cref="CustomBooleanMineralProperty"/>s
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, CustomMineralProperty> PopulateCustomPropertiesForCompositionalRangeFromEndMembers(
                IReadOnlyList<MineralDatabaseEntry> minerals)
        {
            // Property keys and their types come from the first mineral, and Density is left out
            // because density is computed separately. Every other mineral must carry each of those
            // keys, or the indexer lookup throws.
            var customProperties = new Dictionary<string, CustomMineralProperty>();
            if (!minerals.Any())
            {
                return customProperties;
            }

            var exampleMineralDatabaseEntryPropertyKeys = minerals.First().CustomProperties.Keys;
            foreach (var propertyKey in exampleMineralDatabaseEntryPropertyKeys.Except(new[] {"Density"}))
            {
                var query = minerals.First().CustomProperties[propertyKey];
                CustomMineralProperty propertyToAdd;
                // The first mineral's property type decides how the values of all minerals are
                // combined.
                if (query is CustomBooleanMineralProperty)
                {
                    propertyToAdd = BuildBooleanProperty(customProperties, propertyKey, minerals);
                }
                else if (query is CustomNumericMineralProperty)
                {
                    propertyToAdd = BuildNumericProperty(customProperties, propertyKey, minerals);
                }
                else
                { 
                    // Not suitable to retain, eg: string property
                    continue;
                }
                customProperties[propertyKey] = propertyToAdd;
            }

            return customProperties;
        }

        /// <summary>
        /// Computes the mean with null values counted as 0. Example: 2, null and 4 over three
        /// minerals give (2+0+4)/3 = 2. The unit is taken from the last mineral.
        /// </summary>
        private static CustomNumericMineralProperty BuildNumericProperty(Dictionary<string, CustomMineralProperty> customProperties, string propertyKey, IReadOnlyList<MineralDatabaseEntry> minerals)
        {
            if (!minerals.Any()) // Shouldn't ever happen.
            {
                throw new MineralDatabaseException("Cannot build custom property for empty mineral end member list");
            }

            double total = 0;
            CustomNumericMineralProperty aCustomMineralProperty = null;
            foreach (var mineral in minerals)
            {
                // The as cast yields null when another mineral holds a different property type
                // under this key, and reading Value from it then throws.
                aCustomMineralProperty = mineral.CustomProperties[propertyKey] as CustomNumericMineralProperty;
                total += (aCustomMineralProperty.Value ?? 0) / minerals.Count;
            }

            return new CustomNumericMineralProperty(propertyKey, total, aCustomMineralProperty.Unit);

        }

        /// <summary>
        /// Combines with a logical OR, with null counted as false, so one mineral with true makes
        /// the result true. The unit is taken from the last mineral.
        /// </summary>
        private static CustomBooleanMineralProperty BuildBooleanProperty(Dictionary<string, CustomMineralProperty> customProperties, string propertyKey, IReadOnlyList<MineralDatabaseEntry> minerals)
        {
            if (!minerals.Any())
            {
                throw new MineralDatabaseException("Cannot build custom property for empty mineral end member list");
            }

            var result = false;
            CustomBooleanMineralProperty aCustomMineralProperty = null;
            foreach (var mineral in minerals)
            {
                aCustomMineralProperty = mineral.CustomProperties[propertyKey] as CustomBooleanMineralProperty;
                result = result || (aCustomMineralProperty.Value ?? false);

            }
            return new CustomBooleanMineralProperty(propertyKey, result, aCustomMineralProperty.Unit);
        }

        /// <summary>
        /// Generates a sequence number for the <paramref name="definition"/> and <paramref name="range"/> pair.
        /// 
        /// The sequence number is based on the average sequence number of the end members of the solid solution.
        /// A range covering the entire solid solution gets that average; any other range is offset slightly from it
        /// according to its position within the compositional ranges of the definition.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        private double GenerateSequenceNumberForCompositionalRangeEntry(SolidSolutionCompositionalRangeDefinition definition, CompositionalRange range)
        {
            // Average throws for a solid solution with no minerals. Example: sequences 10 and 20
            // give 15.
            var avgSequence = MineralsBySolidSolutionName[definition.SolidSolution.NameTypeSafe].Select(o => o.Sequence).Average();
            if (range.EntireRangeFlag)
            {
                return avgSequence;
            }

            // A range at index 0 gets 15.00001 and one at index 2 gets 15.00003 in the example
            // above. A range id not found gives -1, so its value equals the average.
            var index = definition.CompositionalRanges.FindIndex(a => a.Id == range.Id);

            return (avgSequence + ((1 + index)*0.00001));
        }

        /// <summary>
        /// Builds one entry per input solid solution, in input order. End members that are not
        /// among the loaded minerals are dropped from the contained list.
        /// </summary>
        private static List<SolidSolutionEntry> ConstructSolidSolutionEntries(
            IReadOnlyList<ISolidSolution> solidSolutions, 
            RecipeId recipeId,
            IReadOnlyDictionary<MineralId, MineralDatabaseEntry> mineralsById)
        {
            var results = new List<SolidSolutionEntry>();
            foreach (var iss in solidSolutions)
            {
                var containedMinerals = iss
                    .EndMembers
                    .Where(m => mineralsById.Keys.Contains(m))
                    .Select(m => mineralsById[m])
                    .ToList();
                // The trace flag is worked out for the given recipe, and
                // SolidSolutionNamesForTraceAmounts exposes it.
                var isTrace = iss.IsTraceMineralForRecipe(recipeId);
                var defaultState = isTrace ? SolidSolutionEntry.SolidSolutionDefaultState.Enabled : SolidSolutionEntry.SolidSolutionDefaultState.Enabled;
                var entry = new SolidSolutionEntry(iss.Id, iss.NameTypeSafe, containedMinerals, false, isTrace, defaultState);
                results.Add(entry);
            }
            return results;
        }

        #endregion Public API
    }
}
