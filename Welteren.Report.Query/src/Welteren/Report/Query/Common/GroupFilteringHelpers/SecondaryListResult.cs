/*
 * Keeps a secondary list with the reporting particles built for it, and at construction sums each
 * reporting group's area and weight over all particles into totals keyed by entry id.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    public class SecondaryListResult : ISecondaryParticles
    {
        public ISecondaryList SecondaryList { get; }
        public IReportingParticle[] Particles { get; }

        public IReadOnlyDictionary<SecondaryListEntryId, AreaMicronsSquared> TotalAreaByMineral { get; private set; }
        public IReadOnlyDictionary<SecondaryListEntryId, WeightGrams> TotalWeightByMineral { get; private set; }

        public SecondaryListResult(ISecondaryList secondaryListInfo, IReportingParticle[] reportingParticles)
        {
            SecondaryList = secondaryListInfo;
            Particles = reportingParticles;

            // Must run after both properties are set, since the totals read them; the totals are
            // computed once, here.
            ComputeTotalsPerMineralGroup();
        }

        private void ComputeTotalsPerMineralGroup()
        {
            var allAreaByMineral = new Dictionary<SecondaryListEntryId, AreaMicronsSquared>();
            var allWeightByMineral = new Dictionary<SecondaryListEntryId, WeightGrams>();

            // Each group gets an entry starting at zero, even if no particle contains it, so with
            // no particles every total is zero.
            foreach (var mineral in SecondaryList.ReportingGroups.Values)
            {
                allAreaByMineral.Add(mineral.Id, StronglyTypedDouble<AreaMicronsSquared>.Zero());
                allWeightByMineral.Add(mineral.Id, StronglyTypedDouble<WeightGrams>.Zero());

                foreach (var particle in Particles)
                {
                    // Two particles holding 3 and 5 square microns of a group give that group a
                    // total area of 8.
                    allAreaByMineral[mineral.Id] += particle.GetAreaForReportingGroup(mineral.Id);
                    allWeightByMineral[mineral.Id] += particle.GetMineralWeightForReportingGroup(mineral.Id);
                }
            }

            TotalAreaByMineral = allAreaByMineral;
            TotalWeightByMineral = allWeightByMineral;
        }
    }
}
