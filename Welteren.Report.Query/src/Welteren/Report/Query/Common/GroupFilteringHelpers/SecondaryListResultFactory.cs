/*
 * Builds a SecondaryListResult: it maps each compositional range id to the reporting group that
 * contains it, turns every particle into a reporting particle with that map in parallel batches,
 * and wraps the results with the list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.Utils;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    public class SecondaryListResultFactory : ISecondaryListResultFactory
    {
        public SecondaryListResult CreateSecondaryListResult(
            ReportingTypes.ISecondaryList secondaryListInfo,
            IReadOnlyList<ReportingTypes.IParticleInfo> particles,
            IReportingParticleFactory reportingParticleFactory)
        {
            var mineralToReportingGroupLut = BuildMineralIdToReportingGroupLut(secondaryListInfo);

            var reportingParticles = new ReportingTypes.IReportingParticle[particles.Count];

            // Particles are split into batches of 16: 40 particles give ceil(2.5) = 3 jobs
            // covering indices 0–15, 16–31 and 32–39, while no particles give no jobs and an empty
            // array.
            var jobsCount = (int)System.Math.Ceiling(particles.Count / (double)16);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

            // Each job writes only its own indices, so results keep input order without locking;
            // the factory and the map are shared by all jobs at once.
            Parallel.For(0, jobsCount, parallelOptions, i =>
            {
                var outerLoop = i * 16;
                var outerLoopBound = System.Math.Min(outerLoop + 16, particles.Count);

                for (int j = outerLoop; j < outerLoopBound; j++)
                {
                    var particle = particles[j];
                    var reportingParticle = reportingParticleFactory.Create(particle, mineralToReportingGroupLut);
                    reportingParticles[j] = reportingParticle;
                }
            });

            return new SecondaryListResult(secondaryListInfo, reportingParticles);
        }

        private Dictionary<ReportingTypes.CompositionalRangeId, ReportingTypes.ISecondaryListEntry>
            BuildMineralIdToReportingGroupLut(ReportingTypes.ISecondaryList secondaryListInfo)
        {
            var mineralReportingGroupLut =
                new Dictionary<ReportingTypes.CompositionalRangeId, ReportingTypes.ISecondaryListEntry>();

            foreach (var reportingGroup in secondaryListInfo.ReportingGroups.Values)
            {
                foreach (var mineral in reportingGroup.CompositionalRangesInEntry.Values)
                {
                    // A range id already mapped by an earlier group throws, so each id resolves to
                    // exactly one reporting group.
                    if (mineralReportingGroupLut.TryGetValue(mineral.Id, out var strGroupingReportingGroup))
                    {
                        throw new Exception(
                            $"Trying to add mineral {mineral} mapping to {reportingGroup} but it already maps to {strGroupingReportingGroup}");
                    }

                    mineralReportingGroupLut.Add(mineral.Id, reportingGroup);
                }
            }

            return mineralReportingGroupLut;
        }
    }
}
