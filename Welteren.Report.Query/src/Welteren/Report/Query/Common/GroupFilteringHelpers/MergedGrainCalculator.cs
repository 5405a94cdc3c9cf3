using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    /// <summary>
    /// Groups each particle's grains into merged grains: every grain ends up in exactly one merged
    /// grain, possibly on its own.
    /// </summary>
    public class MergedGrainCalculator : IMergedGrainCalculator
    {
        /// <summary>
        ///     For a given particle,
        ///     this method finds the merged grains contained within.
        ///     A merged grain is a collection of grains with the same
        ///     reporting group to which they map connected to each other
        ///     via the attribute "GrainAssociations".
        ///     example:
        ///     Grain A -> Grain B
        ///     Grain C -> Grain D
        ///     In this case, A has an association to B.
        ///     For a given particle, all the grains of said particle form a directed graph,
        ///     as above, wrt their association and by walking said graph,
        ///     grains connected together by said association can be retrieved.
        ///     In this example, grains A and B would form a merged grain (as would C and D),
        ///     with the corresponding reporting group.
        ///     For a merged grain, the mineral can be found by taking any constituent grain's
        ///     mineral.
        ///     By finding all the grains with the same reporting group connected together
        ///     along this association graph,
        ///     all the merged grains contained within a particle can be found.
        /// </summary>
        public List<IMergedGrain> FindMergedGrains(
            Dictionary<CompositionalRangeId, ISecondaryListEntry> mineralIdToReportingGroupLut,
            Dictionary<GrainId, IClassificationGrain> allGrainsInParticle)
        {
            var output = new List<IMergedGrain>();

            // Grains already absorbed into an earlier merged grain are skipped, so no grain is
            // reported twice.
            var processedGrains = new HashSet<GrainId>();

            foreach (var v in allGrainsInParticle)
            {
                var grainId = v.Key;
                var grain = v.Value;

                if (processedGrains.Contains(grainId))
                {
                    continue;
                }

                var reportingMineral = grain.MineralInfo;

                // Every grain's mineral must map to a reporting group; a missing mapping fails the
                // whole particle rather than dropping the grain.
                if (!mineralIdToReportingGroupLut.TryGetValue(reportingMineral.Id, out var reportingGroup))
                {
                    throw new KeyNotFoundException($"Unable to find secondary list entry for {reportingMineral.Name}");
                }

                var mergedGrain = new MergedGrain(reportingGroup);
                RecursivelyProcessAssociations(mergedGrain, grain, allGrainsInParticle, mineralIdToReportingGroupLut);

                // Grains of the same reporting group whose associations point into the merged grain
                // belong to it too; walking from them adds their shared perimeter.
                bool grew;
                do
                {
                    grew = false;
                    foreach (var other in allGrainsInParticle.Values)
                    {
                        if (mergedGrain.Grains.ContainsKey(other.Id) || processedGrains.Contains(other.Id))
                        {
                            continue;
                        }

                        if (other.GrainAssociations.Any(association => association.NeighbouringId != GrainId.BackgroundId &&
                                mergedGrain.Grains.ContainsKey(association.NeighbouringId)) &&
                            mineralIdToReportingGroupLut[other.MineralInfo.Id].Id == reportingGroup.Id)
                        {
                            RecursivelyProcessAssociations(mergedGrain, other, allGrainsInParticle,
                                mineralIdToReportingGroupLut);
                            grew = true;
                        }
                    }
                } while (grew);

                // Every grain connected to this start grain, in either direction, is marked, so
                // none of them starts another merged grain.
                mergedGrain.Grains.Keys.ForEach(mergedGrainId =>
                {
                    processedGrains.Add(mergedGrainId);
                });

                output.Add(mergedGrain);
            }

            return output;
        }

        /// <summary>
        ///     Given the current grain, recursively walk the grain associations graph
        ///     and add the grains to the merged grain when the mineral and thus reporting group matches.
        ///     Associations are one directional; FindMergedGrains adds the grains that point into the merged grain.
        /// </summary>
        private void RecursivelyProcessAssociations(
            MergedGrain destinationMergedGrain,
            IClassificationGrain currentGrain,
            Dictionary<GrainId, IClassificationGrain> allGrainsInParticle,
            Dictionary<CompositionalRangeId, ISecondaryListEntry> mineralIdToReportingGroupLut)
        {
            // Stops cycles such as A -> B -> A and keeps each grain in the merged grain once.
            if (destinationMergedGrain.Grains.ContainsKey(currentGrain.Id))
            {
                return;
            }

            destinationMergedGrain.Grains.Add(currentGrain.Id, currentGrain);
            foreach (var association in currentGrain.GrainAssociations)
            {
                // Associations to background are not grains, so they have no entry in the
                // particle's grain dictionary.
                if (association.NeighbouringId == GrainId.BackgroundId)
                {
                    continue;
                }

                // Indexers here throw if a neighbour or its mineral is absent, unlike the explicit
                // check for the start grain.
                var associatedGrain = allGrainsInParticle[association.NeighbouringId];
                var associatedMineral = associatedGrain.MineralInfo;

                var associatedReportingGroup = mineralIdToReportingGroupLut[associatedMineral.Id];

                // Grains of a different reporting group break the walk; the shared perimeter with
                // them is not counted.
                if (associatedReportingGroup.Id != destinationMergedGrain.ReportingGroupInfo.Id)
                {
                    continue;
                }

                var sharedPerimeter = association.SharedPerimeter;
                // Perimeter is added per traversed association before the recursion checks for a
                // revisit, so an edge followed from both ends is added twice.
                destinationMergedGrain.AddSharedPerimeterBetweenFusedGrains(sharedPerimeter);
                RecursivelyProcessAssociations(destinationMergedGrain, associatedGrain, allGrainsInParticle,
                    mineralIdToReportingGroupLut);
            }
        }
    }
}
