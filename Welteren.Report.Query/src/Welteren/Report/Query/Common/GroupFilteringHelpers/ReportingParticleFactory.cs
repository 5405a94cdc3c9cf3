/*
 * Builds a reporting particle from a loaded particle by passing its grains through
 * MergedGrainCalculator and wrapping the result together with the source particle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    public class ReportingParticleFactory : IReportingParticleFactory
    {
        public IReportingParticle Create(IParticleInfo particle,
            Dictionary<CompositionalRangeId, ISecondaryListEntry> mineralIdToReportingGroupLut)
        {
            // mineralIdToReportingGroupLut maps compositional ranges to secondary list entries and
            // is passed on unchanged with the particle's grains. Both the calculator's result and
            // the source particle are kept in the ReportingParticle.
            var mergedGrainCalc = new MergedGrainCalculator();
            var mergedGrains = mergedGrainCalc.FindMergedGrains(mineralIdToReportingGroupLut,
                particle.Grains);

            var reportingParticle = new ReportingParticle(particle, mergedGrains);

            var area1 = reportingParticle.TotalAreaFromGrains;
            var area2 = reportingParticle.SourceParticle.Grains.Values.Select(g => g.Area).Sum();
            var diff = System.Math.Abs(area1.Value - area2.Value);

            var weight1 = reportingParticle.TotalWeightFromGrains;
            var weight2 = reportingParticle.SourceParticle.Grains.Values.Select(g => g.GetWeight()).Sum();
            var diff2 = System.Math.Abs(weight1.Value - weight2.Value);

            return reportingParticle;
        }
    }
}
