/*
 * Snaps a sample's mineral-variation composition onto a single end member when that end member
 * makes up nearly all of a solid solution's share. When that end member also belongs to other
 * solid solutions, it moves the share to the preferred one. Either Set method must run first: each
 * rebuilds a map from every mineral id found in two or more enabled solid solutions to those solid
 * solutions, keeps a weak reference to the database, and orders each list so its first entry is
 * preferred. ConvertCornerCompositionToPreferredSolidSolution then uses that map, the clamp helper
 * and the two reassign helpers to edit both caller dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.SampleProperties
{
    public class ShrekMineralEndMemberClamp : IMineralEndMemberClamp
    {
        /// <summary>
        /// Held weakly so this object does not keep the database alive; the MineralDatabase getter
        /// yields null before a Set method runs or after the database has been collected, and
        /// conversion then throws.
        /// </summary>
        private WeakReference<IMineralDatabase> _mineralDatabase;
        /// <summary>
        /// Ratio of the largest end member's share to its solid solution's proportion at or above
        /// which the composition is clamped; defaults to 0.95.
        /// </summary>
        private double _sharedEndMemberConcentrationThreshold;
        /// <summary>
        /// Maps each mineral id found in two or more enabled solid solutions to those solid
        /// solutions, ordered so the first is preferred; minerals in only one solid solution have
        /// no entry.
        /// </summary>
        private readonly Dictionary<MineralId, List<SolidSolutionName>> _sharedEndMembers = new Dictionary<MineralId, List<SolidSolutionName>>();


        /// <summary>
        /// Starts inactive with no database, so conversion returns false until Active is set, and
        /// throws if Active is set before either Set method has been called.
        /// </summary>
        public ShrekMineralEndMemberClamp()
        {
            _sharedEndMemberConcentrationThreshold = 0.95;
            _mineralDatabase = null;
            Active = false;
        }

        /// <summary>
        /// When false, ConvertCornerCompositionToPreferredSolidSolution returns false at once and
        /// changes neither dictionary.
        /// </summary>
        public bool Active { get; set; }
        /// <summary>
        /// The threshold, from 0 to 1 inclusive, for determining whether a sample is essentially composed completely of a single end member.  
        /// Only samples composed at or above this threshold are forced to the preferred endmember values.
        /// </summary>
        public double SharedEndMemberConcentrationThreshold
        {
            get { return _sharedEndMemberConcentrationThreshold; }
            set
            {
                // Both 0 and 1 are accepted; any value outside that range throws and leaves the
                // previous threshold in place.
                if (value < 0 || value > 1)
                {
                    throw new ArgumentOutOfRangeException(
                        "The concentration must be between 0-1 inclusive");
                }
                _sharedEndMemberConcentrationThreshold = value;
            }
        }

        public IMineralDatabase MineralDatabase
        {
            get
            {
                IMineralDatabase mineralDatabase = null;
                // TryGetTarget fills the local only while the database is alive; the
                // null-conditional yields null rather than false when no reference has been set,
                // and both cases fall through to return null.
                if (_mineralDatabase?.TryGetTarget(out mineralDatabase) == true)
                {
                    return mineralDatabase;
                }
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the shared end member map and sorts each list by the default ordering of
        /// SolidSolutionName, so the first name in that ordering becomes the preferred solid
        /// solution for each shared mineral.
        /// </summary>
        public void SetEnabledSolidSolutionsFromDefaults(IMineralDatabase mineralDatabase)
        {
            BuildListOfSharedEndMembers(mineralDatabase);

            foreach (var keyValuePair in _sharedEndMembers)
            {
                keyValuePair.Value.Sort();
            }
        }

        private void BuildListOfSharedEndMembers(IMineralDatabase mineralDatabase)
        {
            // Clearing first keeps entries from an earlier database from surviving a rebuild.
            _sharedEndMembers.Clear();
            _mineralDatabase = new WeakReference<IMineralDatabase>(mineralDatabase);
            // Distinct collapses several enabled compositional ranges of one solid solution into
            // one name; ordering the names makes every list built below start in that same order.
            var enabledSolidSolutions =
                mineralDatabase.GetEnabledCompositionalRanges()
                    .Select(cr => cr.SolidSolutionName)
                    .Distinct().OrderBy(s => s)
                    .ToList();

            foreach (var solidSolution in enabledSolidSolutions)
            {
                foreach (var mDbEntry in mineralDatabase.MineralsBySolidSolutionName[solidSolution])
                {
                    MineralId mineralId = mDbEntry.Id;
                    List<SolidSolutionName> endMembersWithMineralId;
                    // The Contains check keeps a solid solution from being listed twice for a
                    // mineral that appears more than once under it.
                    if (_sharedEndMembers.TryGetValue(mineralId, out endMembersWithMineralId))
                    {
                        if (!endMembersWithMineralId.Contains(solidSolution))
                        {
                            endMembersWithMineralId.Add(solidSolution);
                        }
                    }
                    else
                    {
                        _sharedEndMembers[mineralId] = new List<SolidSolutionName>() { solidSolution };
                    }
                }
            }
            // Keys are copied to a list before removal because a dictionary cannot be changed
            // while it is enumerated; for example, a mineral found in only one solid solution is
            // dropped, one found in two is kept.
            _sharedEndMembers.Where(kvp => kvp.Value.Count <= 1).Select(kvp => kvp.Key)
                .ToList()
                .ForEach(mineralId => _sharedEndMembers.Remove(mineralId));
        }

        /// <summary>
        /// Rebuilds the map, then orders each shared mineral's solid solutions by total relative
        /// importance, highest first, so the heaviest becomes preferred.
        /// </summary>
        public void SetPreferredSolidSolutionsFromBruceLee(IMineralDatabase mineralDatabase, Dictionary<SolidSolutionCompositionalRangeId, double> relativeImportance)
        {
            BuildListOfSharedEndMembers(mineralDatabase);
            foreach (var keyValuePair in _sharedEndMembers)
            {
                var sortedWeights =
                    keyValuePair.Value
                        .Select(ss => new
                        {
                            Name = ss,
                            Weight = mineralDatabase.SolidSolutionCompositionalRangeIds[ss].Sum(o =>
                            {
                                // Sums the importance of every compositional range of the solid
                                // solution; a range with no entry adds 0 because TryGetValue
                                // leaves weight at its default. For example, ranges weighted 0.2
                                // and 0.5 give 0.7, which ranks ahead of another solid solution at
                                // 0.4.
                                var cr = o.CompositionalRange;
                                double weight = 0;
                                relativeImportance.TryGetValue(cr.GetTypeSafeId, out weight);
                                return weight;
                            })
                        }).OrderByDescending(o => o.Weight).ToList();

                // The list object held in the map is refilled in place with the names in weight
                // order; OrderByDescending is stable, so equal weights keep the name order from
                // the rebuild.
                keyValuePair.Value.Clear();
                keyValuePair.Value.AddRange(sortedWeights.Select(o => o.Name));
            }
        }

        public bool ConvertCornerCompositionToPreferredSolidSolution(Dictionary<MineralVariationId, double> rawMineralVariationComposition, Dictionary<SolidSolutionName, double> solidSolutionProportions)
        {
            if (!Active)
            {
                return false;
            }
            IMineralDatabase mdb = MineralDatabase;
            if (mdb == null)
            {
                throw new NullReferenceException("Unable to compute without setting the list of preferred minerals first");
            }
            if (solidSolutionProportions == null || rawMineralVariationComposition == null)
            {
                return false;
            }
            // Variation shares are grouped into one value per mineral id by the database; an empty
            // result leaves nothing to clamp.
            Dictionary<MineralId, double> groupSampleComposition = mdb.GroupVariationsByMineralId(rawMineralVariationComposition).ToDictionary(o => o.Key, o => o.Value);
            if (!groupSampleComposition.Any())
            {
                return false;
            }
            bool reassignedMinerals = false;
            // Keys are copied to a list because solidSolutionProportions is passed to CopyFrom
            // inside the loop, and enumerating a dictionary's live Keys while it changes would
            // throw.
            foreach (SolidSolutionName solidSolution in solidSolutionProportions.Keys.ToList())
            {
                double proportion = solidSolutionProportions[solidSolution];
                SolidSolutionEntry solidSolutionEntry = mdb.GetSolidSolution(solidSolution);
                List<MineralId> solidSolutionEndMembers =
                    solidSolutionEntry.ContainedMinerals.Select(e => e.Id).ToList();

                // Picks the end member of this solid solution with the largest grouped share in
                // the sample.
                MineralId mineralId =
                    groupSampleComposition.Where(kvp => solidSolutionEndMembers.Contains(kvp.Key))
                        .ToList()
                        .OrderByDescending(kvp => kvp.Value)
                        .Select(kvp => kvp.Key)
                        .First();

                // Example: an end member share of 0.48 over a solid solution proportion of 0.5
                // gives 0.96, which meets the default 0.95 and is clamped; 0.45 gives 0.9, and the
                // solid solution is skipped unchanged.
                if (groupSampleComposition[mineralId] / proportion < SharedEndMemberConcentrationThreshold)
                {
                    continue;
                }

                // The clamp happens whether or not the mineral is shared; only shared minerals
                // whose preferred solid solution differs go on to be reassigned.
                ClampCompositionFullyOntoEndMember(mineralId, solidSolution, proportion, rawMineralVariationComposition, mdb);
                List<SolidSolutionName> updatedSolidSolutions;
                if (_sharedEndMembers.TryGetValue(mineralId, out updatedSolidSolutions))
                {
                    // The first list entry is the preferred solid solution as ordered by whichever
                    // Set method ran last.
                    SolidSolutionName preferredSolidSolutionForPureEndmember = updatedSolidSolutions.First();

                    if (preferredSolidSolutionForPureEndmember != solidSolution)
                    {
                        // Both helpers work on copies, leaving the caller's dictionaries untouched
                        // until the two CopyFrom calls below.
                        var reassignSolidSolutionProportionsToNewSolidSolution =
                            ReassignSolidSolutionProportionsToNewSolidSolution(
                                preferredSolidSolutionForPureEndmember, solidSolution, solidSolutionProportions, mdb);
                        var reassignCompositionToNewSolidSolution = ReassignCompositionToNewSolidSolution(
                            preferredSolidSolutionForPureEndmember, solidSolution, rawMineralVariationComposition,
                            mdb);
                        solidSolutionProportions.CopyFrom(reassignSolidSolutionProportionsToNewSolidSolution, true);
                        rawMineralVariationComposition.CopyFrom(reassignCompositionToNewSolidSolution, true);
                        reassignedMinerals = true;
                    }
                }
            }
            // True only if at least one solid solution was moved to a different preferred one; a
            // clamp alone returns false even though it changed rawMineralVariationComposition.
            return reassignedMinerals;
        }

        /// <summary>
        /// The composition is clamped fully on to the desired end member.
        /// </summary>
        private void ClampCompositionFullyOntoEndMember(MineralId cornerId,
            SolidSolutionName solidSolution,
            double proportion,
            Dictionary<MineralVariationId, double> rawMineralVariationComposition,
            IMineralDatabase mineralDatabase)
        {

            // Builds, for every end member of the solid solution, the list of variation ids whose
            // reference mineral is that end member, in the order VariationsById enumerates them.
            Dictionary<MineralId, List<MineralVariationId>> solidSolutionEndMembersVariations =
                mineralDatabase.MineralsBySolidSolutionName[solidSolution]
                    .ToDictionary(m => m.Id,
                        m =>
                            mineralDatabase.VariationsById.Where(kvp => kvp.Value.ReferenceMineralEntry.Id == m.Id)
                                .Select(kvp => kvp.Key).ToList());

            foreach (var mineralEndMemberVariationKvp in solidSolutionEndMembersVariations)
            {
                MineralId mineralId = mineralEndMemberVariationKvp.Key;
                List<MineralVariationId> variations = mineralEndMemberVariationKvp.Value;
                for (int i = 0; i < variations.Count; i++)
                {
                    MineralVariationId variation = variations[i];
                    double variationProportion;
                    // Example: corner A with variations a1 and a2, other end member B with b1,
                    // proportion 0.5: a1 is set to 0.5 and a2 and b1 to 0, so the whole share sits
                    // on the corner's first variation.
                    if (mineralId == cornerId && i == 0)
                    {
                        variationProportion = proportion;
                    }
                    else
                    {
                        variationProportion = 0;
                    }

                    // The indexer adds missing keys, so every variation of the solid solution ends
                    // up with an entry.
                    rawMineralVariationComposition[variation] = variationProportion;
                }
            }
        }

        /// <summary>
        /// Moves the existing solid solution's proportion onto the preferred one, adding it to any
        /// proportion the preferred one already has. Example: existing 0.3 and preferred 0.2 give
        /// preferred 0.5, with existing removed; other entries are unchanged.
        /// </summary>
        private Dictionary<SolidSolutionName, double> ReassignSolidSolutionProportionsToNewSolidSolution(
            SolidSolutionName preferredSolidSolutionForPureEndmember,
            SolidSolutionName existingSolidSolutionFound,
            Dictionary<SolidSolutionName, double> solidSolutionProportions,
            IMineralDatabase mineralDatabase)
        {
            // Working on a copy keeps the caller's dictionary untouched until the result is
            // applied.
            Dictionary<SolidSolutionName, double> updatedProportions =
                new Dictionary<SolidSolutionName, double>(solidSolutionProportions);
            double existingSolidSolutionProportion = updatedProportions[existingSolidSolutionFound];
            updatedProportions.Remove(existingSolidSolutionFound);
            double existingSolidSolutionPreferredNamePropotion;
            if (updatedProportions.TryGetValue(preferredSolidSolutionForPureEndmember,
                out existingSolidSolutionPreferredNamePropotion))
            {
                existingSolidSolutionProportion += existingSolidSolutionPreferredNamePropotion;
                updatedProportions.Remove(preferredSolidSolutionForPureEndmember);
            }
            updatedProportions[preferredSolidSolutionForPureEndmember] = existingSolidSolutionProportion;
            return updatedProportions;
        }

        /// <summary>
        /// Removes the variations of end members found only in the existing solid solution and adds
        /// the variations of end members found only in the preferred solid solution with a value of zero.
        /// </summary>
        private Dictionary<MineralVariationId, double> ReassignCompositionToNewSolidSolution(
            SolidSolutionName preferredSolidSolutionForPureEndmember,
            SolidSolutionName existingSolidSolutionFound,
            Dictionary<MineralVariationId, double> originalMineralVariationComposition,
            IMineralDatabase mineralDatabase)
        {
            Dictionary<MineralVariationId, double> updatedComposition = new Dictionary<MineralVariationId, double>(originalMineralVariationComposition);
            MineralDatabase.GroupVariationsByMineralId(updatedComposition);
            // Only minerals in one solid solution but not the other change; shared end members,
            // including the clamped corner, keep their values.
            List<MineralId> mineralIdsForExistingSolidSolution =
                mineralDatabase.MineralsBySolidSolutionName[existingSolidSolutionFound]
                    .Select(m => m.Id)
                    .ToList();
            List<MineralId> mineralIdsForPreferredSolidSolution =
                mineralDatabase.MineralsBySolidSolutionName[preferredSolidSolutionForPureEndmember]
                    .Select(m => m.Id)
                    .ToList();
            // Example: existing holds A and B, preferred holds A and C; B's variations are
            // removed, C's are added at 0, and A's stay.
            List<MineralVariationId> mineralVariationIdsToRemove =
                mineralIdsForExistingSolidSolution.Except(mineralIdsForPreferredSolidSolution)
                    .SelectMany(
                        mineralId =>
                            mineralDatabase.VariationsById.Where(kvp => kvp.Value.ReferenceMineralEntry.Id == mineralId)
                                .Select(kvp => kvp.Key)).ToList();

            List<MineralVariationId> mineralVariationIdsToAdd =
                        mineralIdsForPreferredSolidSolution.Except(mineralIdsForExistingSolidSolution)
                            .SelectMany(
                                mineralId =>
                                    mineralDatabase.VariationsById.Where(
                                        kvp => kvp.Value.ReferenceMineralEntry.Id == mineralId)
                                        .Select(kvp => kvp.Key)).ToList();


            mineralVariationIdsToRemove.ForEach(mineralVariationId =>
            {
                updatedComposition.Remove(mineralVariationId);
            });

            mineralVariationIdsToAdd.ForEach(mineralVariationId =>
            {
                // Skipping keys already present keeps any existing value for a variation of a
                // preferred-only mineral.
                if (!updatedComposition.ContainsKey(mineralVariationId))
                {
                    updatedComposition.Add(mineralVariationId, 0);
                }
            });
            return updatedComposition;
        }
    }
}
