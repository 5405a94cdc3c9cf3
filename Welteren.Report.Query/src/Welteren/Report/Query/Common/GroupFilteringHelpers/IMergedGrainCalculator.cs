/*
 * Contract for finding merged grains within one particle, given each compositional range's list
 * entry and the particle's grains keyed by id.
 */
using System.Collections.Generic;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    public interface IMergedGrainCalculator
    {
        List<IMergedGrain> FindMergedGrains(
            Dictionary<CompositionalRangeId, ISecondaryListEntry> mineralIdToReportingGroupLut,
            Dictionary<GrainId, IClassificationGrain> allGrainsInParticle);
    }
}
