/*
 * Builds a secondary list of reporting groups from a definition that maps each group display name
 * to mineral codes, and can save that list through the injected context. FindRanges resolves the
 * codes to compositional ranges in three passes. The first matches text against the recipe's
 * colour records and range names. The second handles special prefix codes that pull in whole Dana
 * classes or groups. The last puts every still-unplaced range of the mineral database under its
 * solid solution's name. A dictionary shared by these passes records which group owns each range.
 * BuildSecondaryListEntries then throws if any range appears in two groups, and otherwise turns
 * each group into a ReportingGroup with a generated GUID and an averaged colour.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Types;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace WelterenMineralModel.Reporting.SecondaryLists
{
    /// <summary>
    /// Holds one write-mode context and reads colour records, minerals, solid solutions and ranges
    /// from it every time a list is built.
    /// </summary>
    public class SecondaryListFactoryDemo : IDemonstrationSecondaryListFactory
    {
        /// <summary>
        /// Debug sql
        /// </summary>
        private const string debugSql =
            @"SELECT *
FROM ReportingGroupEntry rge
LEFT JOIN ReportingGroup rg ON rge.ReportingGroupId = rg.id
LEFT JOIN ReportingSecondaryList sl
left join ColorMinRecords cmr on cmr.MineralId = rge.SolidSolutionCompositionalRangeId
where sl.DisplayName = 'Copper Sulphides' and rg.DisplayName like '%Micas%'
order by rge.ReportingGroupId, sl.DisplayName, rg.DisplayName,cmr.MineralName";

        //when using the table manager just do "SELECT * FROM ReportingGroupEntry"
        private const string sql1 =
@"SELECT * FROM ReportingGroup rg 
JOIN ReportingSecondaryList rs on rg.ReportingSecondaryListId = rs.Id
order by rs.DisplayName,rg.DisplayName";

        /// <summary>
        /// convenient way to run string based searches on codes, without worrying about whitespace
        /// </summary>
        private static readonly Dictionary<string, Func<Mineral, Category>> SpecialPrefixCodes = new Dictionary<string, Func<Mineral, Category>>
        {
            {SecondaryListGeneratorConstants.AllMineralsUnderClass, mineral=>mineral.DanaClassCategory},
            {SecondaryListGeneratorConstants.AllMineralsUnderGroup, mineral=>mineral.DanaGroupCategory}
        };
        /// <summary>
        /// Source of every database read in this class and the set that
        /// SaveCuSulphideSecondaryListToContext adds the finished list to.
        /// </summary>
        private readonly IXRayDbContext _context;

        public SecondaryListFactoryDemo(IXRayDbContext context)
        {
            _context = context;

            // The exception aborts construction, so no instance is ever returned with a context
            // that cannot be saved to.
            if (context.ConnectionMode != DbConnectMode.ReadWrite)
                throw new ArgumentException(@"The context must be in write mode", nameof(context));
        }

        /// <summary>
        /// Builds with throwOnMissingMinerals left false, so unresolved codes are ignored. It then
        /// adds the list and saves straight away, so the list and its groups are written in one
        /// SaveChanges call.
        /// </summary>
        public SecondaryList SaveCuSulphideSecondaryListToContext(RecipeId id, ISecondaryListReportingGroupDefinition secondaryListDefinitions, IMineralDatabase mineralDatabase)
        {
            var secondaryList = BuildSecondaryList(id, secondaryListDefinitions, mineralDatabase);

            _context.SecondaryLists.Add(secondaryList);
            _context.SaveChanges();

            return secondaryList;
        }

        public SecondaryList BuildSecondaryList(
            RecipeId id, ISecondaryListReportingGroupDefinition secondaryListDefinitions,
            IMineralDatabase mineralDatabase, bool throwOnMissingMinerals = false
            )
        {
            // missingRanges collects every code that resolved to no range, both plain codes and
            // special prefix codes; lookup maps each group display name to its set of ranges.
            var lookup = FindRanges(id, secondaryListDefinitions, mineralDatabase, out var missingRanges);

            if (throwOnMissingMinerals && missingRanges.Any())
            {
                // The found count is lookup.Count, which is the number of groups rather than
                // ranges, e.g. "Missing 2 minerals: A,B (Found 5 successfully)".
                throw new DataLoadException($"Missing {missingRanges.Count} minerals: {string.Join(",", missingRanges.ToArray())} (Found {lookup.Count} successfully)");
            }

            var secondaryList = new SecondaryList(
                GuidUtility.CreateSecondaryListGuid(secondaryListDefinitions.SecondaryListName),
                secondaryListDefinitions.SecondaryListName);

            // The parent list is passed in so each reporting group is created already linked to
            // it.
            var mineralEntries = BuildSecondaryListEntries(secondaryListDefinitions.SecondaryListName, lookup, secondaryList);

            secondaryList.ReportingGroups.AddRange(mineralEntries);
            return secondaryList;
        }

        /// <summary>
        /// Turns each lookup entry into one ReportingGroup, in the dictionary's enumeration order.
        /// It throws on an empty or null display name, or when a range Id appears in more than one
        /// entry. It is generic so the HashSet values produced by FindRanges can be passed
        /// directly.
        /// </summary>
        private List<ReportingGroup> BuildSecondaryListEntries<T>(string secondaryListName,
            Dictionary<string, T> compositionalRangeFromStringLookup, SecondaryList secondaryList
            ) where T : IEnumerable<CompositionalRange>
        {
            // Maps each range Id to the first group that claimed it; it lives across all
            // iterations so duplicates between groups are caught, not just within one.
            var compositionalRangesAlreadyProcessed = new Dictionary<Guid, string>();
            var reportingGroups = new List<ReportingGroup>();
            // A single factory is shared by every group of this list, so its collision handling
            // sees all entry names of the list.
            var guidFactory = CreateGuidFactory(secondaryListName);

            foreach (var keyValuePair in compositionalRangeFromStringLookup)
            {
                var secondaryListEntryDisplayName = keyValuePair.Key;

                var allRangesForSecondaryListEntry = keyValuePair.Value;

                // An empty name also throws here, even though the message mentions only null.
                if (string.IsNullOrEmpty(secondaryListEntryDisplayName))
                {
                    throw new NullReferenceException("Secondary list display name cannot be null");
                }
                // Runs before the group is built, so a duplicate range aborts the whole list
                // rather than leaving a partial group.
                ThrowIfCompositionalRangesAreAlreadyInUsage(compositionalRangesAlreadyProcessed,
                    allRangesForSecondaryListEntry,
                    secondaryListEntryDisplayName);

                var colour = BuildColourFromEntries(allRangesForSecondaryListEntry);

                var reportingGroup =
                    ReportingGroup.CreateFromAutomatedProcess(
                        guidFactory.GenerateGuidWithoutCollission(secondaryListEntryDisplayName),
                        secondaryListEntryDisplayName,
                        colour,
                        allRangesForSecondaryListEntry.ToList(),
                        secondaryList);

                reportingGroups.Add(reportingGroup);
            }

            return reportingGroups;
        }

        /// <summary>
        /// Records each range Id against the group name as it goes and throws on an Id seen before,
        /// whether from an earlier group or the same one. For example, range R claimed by "Micas"
        /// and then met again in "Sulphides" throws with both names in the message.
        /// </summary>
        private static void ThrowIfCompositionalRangesAreAlreadyInUsage(
            Dictionary<Guid, string> compositionalRangesAlreadyProcessed,
            IEnumerable<CompositionalRange> allRanges,
            string secondaryListEntryDisplayName)
        {
            foreach (var compositionalRange in allRanges)
            {
                if (compositionalRangesAlreadyProcessed.TryGetValue(compositionalRange.Id,
                    out var previousUsage))
                {
                    throw new Exception(
                        $"Compositional range {compositionalRange.ToString()} already assigned to another secondary list entry {previousUsage} when trying to create {secondaryListEntryDisplayName}");
                }

                compositionalRangesAlreadyProcessed.Add(compositionalRange.Id, secondaryListEntryDisplayName);
            }
        }

        /// <summary>
        /// Unions the ranges of the requested codes. Codes absent from the lookup are skipped
        /// without any report. The HashSet merges a range reached through two codes, and the result
        /// order is not defined.
        /// </summary>
        private static List<CompositionalRange> ExtractCompositionalRangesForEntry(
            Dictionary<string, List<CompositionalRange>> compositionalRangeFromStringLookup,
            IEnumerable<string> requestedMineralsInSecondaryListEntry)
        {
            var addedRanges = new HashSet<CompositionalRange>();
            foreach (var mineralCode in requestedMineralsInSecondaryListEntry)
            {
                if (compositionalRangeFromStringLookup.TryGetValue(mineralCode, out var ranges))
                {
                    addedRanges.AddRange(ranges);
                }
            }

            return addedRanges.ToList();
        }

        /// <summary>
        /// Averages in HSV space over the colours of all ranges in the group.
        /// </summary>
        private static System.Drawing.Color BuildColourFromEntries(IEnumerable<CompositionalRange> mineralRanges)
        {
            return mineralRanges.Select(cr => cr.Colour).ToList().GetAverageColorHSV();
        }

        /// <summary>
        /// Returns display name to range set after the text, special-prefix and catch-all passes,
        /// checking for duplicate Ids within a group after each one. Plain codes that match
        /// nothing, and special codes that add nothing, are reported through missingRanges.
        /// </summary>
        private Dictionary<string, HashSet<CompositionalRange>> FindRanges(RecipeId id, ISecondaryListReportingGroupDefinition secondaryListDefinitions, IMineralDatabase mineralDatabase, out List<string> missingRanges)
        {
            var compositionalRangeFromStringLookup = new Dictionary<string, HashSet<CompositionalRange>>();
            missingRanges = new List<string>();

            // Range to current owning group; kept up to date by the text and special passes and
            // read by the catch-all pass.
            var cachedDictionaryResult = new Dictionary<CompositionalRange, string>();
            var recipeFactory = new RecipeLoaderFactory(_context);
            // Keyed by the mineral id used in colour records, with the recipe's compositional
            // range as the value.
            var compositionalRanges = recipeFactory.GetCompositionalRangesForRecipe(id);

            // The whole colour record table is loaded before filtering, so the string matching
            // below runs in memory with .NET string methods. Only records for the recipe's ranges
            // are kept.
            var lisOfColors =
                _context
                    .ColorMinRecordsList
                    .ToList()
                    .Where(cr => compositionalRanges.ContainsKey(cr.MineralId)).ToList();

            foreach (var keyValuePair in secondaryListDefinitions.ReportingGroups)
            {
                var secondaryListEntryDisplayName = keyValuePair.Key;
                var requestedMineralsInSecondaryListEntry = keyValuePair.Value;

                foreach (var rawMineral in requestedMineralsInSecondaryListEntry)
                {
                    // Special prefix codes are left for AddSpecialMinerals, which runs after every
                    // plain code has claimed its ranges.
                    if (IsMineralCodeSpecialPrefix(rawMineral,out var databaseName, out var dataCategoryFunc))
                        continue;


                    // Record names are trimmed and lower-cased before comparison. For code
                    // "Biotite", "Biotite - Annite" matches through "biotite -", "Phlogopite -
                    // Biotite" matches through "- biotite", and "biotite" matches exactly.
                    var solidSolutionNameWithSpecies = rawMineral + " -";
                    var solidSolutionNameWithoutSpecies = rawMineral ?? "";

                    var matchingCompositionRanges = "- " + rawMineral;
                    HashSet<CompositionalRange> addedRanges = new HashSet<CompositionalRange>();

                    //number 1
                    var matchingRowsForMineral = lisOfColors.Where(o =>
                        o.MineralName.Trim().ToLower().Contains(solidSolutionNameWithSpecies.Trim().ToLower())).ToList();

                    //number 2
                    var matchingMinerals = lisOfColors.Where(o => o.MineralName.Trim().ToLower()
                        == solidSolutionNameWithoutSpecies.Trim().ToLower()).ToList();

                    //number 3
                    var matchingRowsActual =
                        lisOfColors.Where(o => o.MineralName.Trim().ToLower() ==
                                               rawMineral.ToLower()).ToList();

                    var matchingCompoRows1 =
                        lisOfColors.Where(o =>
                                               o.MineralName.Trim().ToLower().Contains(matchingCompositionRanges.ToLower())).ToList();

                    var manuallyMappingStatement = matchingRowsForMineral.Concat(matchingRowsActual)
                        .Concat(matchingCompoRows1)
                        .Concat(matchingMinerals).ToList();

                    if (manuallyMappingStatement.Any())
                    {
                        // First cannot fail, because lisOfColors only holds records whose
                        // MineralId is a key of compositionalRanges.
                        var ranges = manuallyMappingStatement.Select(cmr => compositionalRanges.First(o => o.Key == cmr.MineralId).Value).ToList();
                        addedRanges.AddRange(ranges);
                        
                    }


                    // Also matches on the range's own name and on its solid solution's name. Both
                    // are exact and case-sensitive, and only the first range found for each is
                    // added.
                    var  matchingRow = compositionalRanges.Values.FirstOrDefault(o => o.Name == rawMineral);
                    if (matchingRow != null)
                    {
                        addedRanges.Add(matchingRow);
                    }

                    matchingRow = compositionalRanges.Values.FirstOrDefault(o =>
                        o.SolidSolutionCompositionalRangeDefinition.SolidSolution.Name == rawMineral);

                    if (matchingRow != null)
                    {
                        addedRanges.Add(matchingRow);
                    }

                    // Later groups win. A range already owned by an earlier group is removed from
                    // that group's set and reassigned, so if "Micas" and then "Sulphides" both
                    // match R, R ends up only in "Sulphides". The earlier key stays even if its
                    // set becomes empty, and it still becomes a reporting group.
                    if (addedRanges.Any())
                    {
                        foreach (var newRange in addedRanges)
                        {
                            if (cachedDictionaryResult.TryGetValue(newRange, out var previousSecondaryListName))
                            {
                                compositionalRangeFromStringLookup[previousSecondaryListName].Remove(newRange);
                            }

                            cachedDictionaryResult[newRange] = secondaryListEntryDisplayName;
                        }

                        compositionalRangeFromStringLookup.AddToSet(
                            secondaryListEntryDisplayName,
                            addedRanges);
                    }
                    else
                    {
                        // Only codes with no match at all are reported; a code whose ranges were
                        // all taken over later by another group is not.
                        missingRanges.Add(rawMineral);
                    }
                }
            }

            // Checks only for duplicate Ids inside a single group; duplicates across groups are
            // caught later in BuildSecondaryListEntries.
            ThrowIfDataIsWeird(compositionalRangeFromStringLookup); //sanity check for development

            // Order matters. Special codes only take ranges the text pass left free, and the
            // catch-all runs last so it only fills gaps.
            AddSpecialMinerals(secondaryListDefinitions, compositionalRangeFromStringLookup,
              missingRanges, cachedDictionaryResult);

            ThrowIfDataIsWeird(compositionalRangeFromStringLookup); //sanity check for development

            AddRemainingRecipeMinerals(compositionalRangeFromStringLookup, id, mineralDatabase,
                cachedDictionaryResult);

            ThrowIfDataIsWeird(compositionalRangeFromStringLookup); //sanity check for development

            return compositionalRangeFromStringLookup;
        }

        /// <summary>
        /// Throws if one group holds two ranges with the same Id. The sets remove repeats by
        /// CompositionalRange equality, while this check compares Ids.
        /// </summary>
        private static void ThrowIfDataIsWeird<T>(Dictionary<string,T> lookup) where T : IEnumerable<CompositionalRange>
        {
            foreach (var keyValuePair in lookup)
            {
                var guidSet = new HashSet<Guid>();
                foreach (var compositionalRange in keyValuePair.Value)
                {
                    var id = compositionalRange.Id;
                    if (guidSet.Contains(id))
                    {
                        throw new Exception($"Found compositional range {compositionalRange.Name} twice in entry {keyValuePair.Key}");
                    }

                    guidSet.Add(id);
                }
            }
        }

        /// <summary>
        /// Catch-all pass. Every range of mineralDatabase that is not yet in any group goes into a
        /// group named after its encompassing solid solution, so ranges of one solid solution land
        /// together. The ranges come from the database, not the recipe; id is only tested for null,
        /// and either argument being null adds nothing.
        /// </summary>
        private void AddRemainingRecipeMinerals(Dictionary<string, HashSet<CompositionalRange>> compositionalRangeToSecondaryListEntryName, RecipeId id, IMineralDatabase mineralDatabase, Dictionary<CompositionalRange, string> processedCompositionalRanges)
        {
            if (id == null)
                return;

            if (mineralDatabase == null)
                return;

            foreach (var keyValuePair in mineralDatabase.CompositionalRangesById)
            {
                var compositionalRange = keyValuePair.Key;
                var compositionalRangeEntry = keyValuePair.Value;
                
                // The range is taken from the entry's Id, not from the dictionary key.
                var rangeToCheck = compositionalRangeEntry.Id.CompositionalRange;

                // A range is skipped if any group already holds its Id or the ownership record has
                // it. Ranges added here are not written back to that record.
                if (!DoesLookupAlreadyContain(compositionalRangeToSecondaryListEntryName, rangeToCheck)
                    && !processedCompositionalRanges.TryGetValue(rangeToCheck, out var name))
                {
                    var secondaryListEntry = rangeToCheck.EncompassingSolidSolution.AsString;
                    compositionalRangeToSecondaryListEntryName.AddToSet(secondaryListEntry, rangeToCheck);
                }
            }
        }

        /// <summary>
        /// Linear scan comparing Ids across every group, so each call costs the total number of
        /// ranges mapped so far.
        /// </summary>
        private static bool DoesLookupAlreadyContain<T>(
            Dictionary<string, T> compositionalRangeToSecondaryListEntryName,
            CompositionalRange compositionalRangeToFind) where T : IEnumerable<CompositionalRange>
        {
            foreach (var keyValuePair in compositionalRangeToSecondaryListEntryName)
            {
                var secondaryListEntry = keyValuePair.Key;
                var ranges = keyValuePair.Value;
                foreach (var range in ranges)
                {
                    if (compositionalRangeToFind. Id ==  range.Id)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private void AddSpecialMinerals(ISecondaryListReportingGroupDefinition secondaryListDefinitions, Dictionary<string, HashSet<CompositionalRange>> lookup, List<string> missingRanges, Dictionary<CompositionalRange, string> processedCompositionalRanges)
        {
            // Type-safe Ids of every range the text pass mapped. The set grows as special codes
            // claim ranges, so an earlier special code beats a later one, the reverse of the text
            // pass.
            var allMappedRanges = new HashSet<SolidSolutionCompositionalRangeId>(
                lookup.SelectMany(o => o.Value).Select(o => o.GetTypeSafeId)
                );
            foreach (var keyValuePair in secondaryListDefinitions.ReportingGroups)
            {
                var secondaryGroupEntryName = keyValuePair.Key;
                var desiredMinerals = keyValuePair.Value;

                foreach (var specialMineralCode in desiredMinerals)
                {
                    if (IsMineralCodeSpecialPrefix(specialMineralCode, out var className, out var dataCategoryFunc))
                    {
                        //ClassName is eg 'Sulphides'
                        var mineralsInGroup = FindCompositionalRangesBasedOnGroupingLevel(className, dataCategoryFunc);

                        // Removes ranges that are already owned, so a special code never takes a
                        // range from another group.
                        mineralsInGroup.RemoveWhere(a => allMappedRanges.Contains(a.GetTypeSafeId));
                        if (mineralsInGroup.Any())
                        {
                            lookup.AddToSet(secondaryGroupEntryName, mineralsInGroup);
                            allMappedRanges.AddRange(mineralsInGroup.Select(o => o.GetTypeSafeId));
                            mineralsInGroup.ForEach(cr => processedCompositionalRanges[cr] = secondaryGroupEntryName);
                        }
                        else
                        {
                            // A special code whose class or group has no ranges, or only ranges
                            // already claimed, counts as missing.
                            missingRanges.Add(specialMineralCode);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Uses the first SpecialPrefixCodes key the code starts with. It returns the rest of the
        /// code as the category name, plus the selector for that Dana level. StartsWith(string) is
        /// case- and culture-sensitive and nothing is trimmed, so a leading space prevents a match.
        /// </summary>
        private bool IsMineralCodeSpecialPrefix(string rawMineral, out string mineralName, out Func<Mineral, Category> categoryFunc)
        {
            foreach (var prefixCode in SpecialPrefixCodes)
            {
                if (rawMineral.StartsWith(prefixCode.Key))
                {
                    mineralName = rawMineral.Substring(prefixCode.Key.Length);
                    categoryFunc = prefixCode.Value;
                    return true;
                }
            }

            mineralName = null;
            categoryFunc = null;
            return false;
        }

        /// <summary>
        /// Collects all ranges of every solid solution that has, as an end member, a mineral whose
        /// category at the chosen level is named exactly className.
        /// </summary>
        private HashSet<CompositionalRange> FindCompositionalRangesBasedOnGroupingLevel(string className, Func<Mineral, Category> dataCategoryFunc)
        {
            var newList = new List<Mineral>();

            IQueryable<Mineral> minerals = _context.MineralsList;

            // Eager loading is applied only for the concrete context type, so the category
            // selectors can read categories of the loaded minerals; other implementations get the
            // plain query.
            if (_context is XRayDbContext)
            {
                minerals = minerals.Include(m => m.ListComponents)
                    .Include(m => m.ListSpectrum)
                    .Include(m => m.ListCategories)
                    .Include(m => m.ListCategories.Select(n => n.Level))
                    .Include(m => m.ListCategories.Select(n => n.Level.MineralGrouping));
            }


            // All minerals are loaded and filtered in memory, because the selector is a compiled
            // delegate and not an expression the query could translate.
            foreach (var item in minerals.ToList())
            {
                var category = dataCategoryFunc.Invoke(item);
                // Minerals with no category at this level are skipped; the name comparison is
                // exact and case-sensitive.
                if (category != null && category.Name == className)
                    newList.Add(item);
            }

            var listOfSolidSolutions = _context.SolidSolutionsList.Include(o => o.ListEndMembers).ToList();
            var compositionalRangeDefinitions = _context.SolidSolutionCompositionalRangeList.ToList();
            var compositionalRanges = _context.CompositionalRanges
                .Include(o => o.SolidSolutionCompositionalRangeDefinition).ToList();
            var returnList = new HashSet<CompositionalRange>(); ;
            foreach (var mineral in newList)
            {
                var solidSolutionIds = new HashSet<Guid>(
                    listOfSolidSolutions.Where(ss => ss.ListEndMembers.Contains(mineral)).Select(o => o.Guid)
                );

                var ranges = compositionalRanges
                    .Where(c => solidSolutionIds.Contains(c.SolidSolutionCompositionalRangeDefinition.SolidSolution.Guid))
                    .ToList();

                // The HashSet merges ranges reached through several minerals of the same solid
                // solution.
                returnList.AddRange(ranges);

            }

            return returnList;
        }

        /// <summary>
        /// Builds the seed text for each entry GUID. With list "Copper Sulphides", entry "Micas"
        /// and suffix "2", the text "Copper Sulphides_Micas2" is passed to
        /// CreateSecondaryListEntryGuid.
        /// </summary>
        private static PredictableNonCollidingGuidFactory<string> CreateGuidFactory(string secondaryListName)
        {
            return new PredictableNonCollidingGuidFactory<string>(
                (str, nameSuffix) => $"{secondaryListName}_{str}{nameSuffix}",
                GuidUtility.CreateSecondaryListEntryGuid);
        }
    }
}
