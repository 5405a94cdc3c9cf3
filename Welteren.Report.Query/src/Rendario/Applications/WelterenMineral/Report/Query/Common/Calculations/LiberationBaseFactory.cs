/*
 * Base for liberation calculations. It holds the particle population and maps each report type,
 * area or perimeter, to a function that reads a particle's percentage for a reporting group.
 * ComputeMineralProportionsInParticleRelativeToPopulation finds each mineral's share of the
 * population by dividing the particle's weight of that mineral by the population's total weight of
 * it.
 */
using System;
using System.Collections.Generic;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations
{
    public enum LiberationReportType
    {
        Area,
        Perimeter,
    }


    public abstract class LiberationBaseFactory
    {
        protected readonly ISecondaryParticles _allParticles;
        protected int _particlesProcessedForReport;

        /// <summary>
        /// Subclasses choose the per-particle reader by report type, so a new LiberationReportType
        /// member needs an entry here or its lookup throws KeyNotFoundException.
        /// </summary>
        protected static readonly IReadOnlyDictionary<LiberationReportType, Func<IReportingParticle, SecondaryListEntryId, Percentage>>
            ParticleLiberationFunctorLookup =
                new Dictionary<LiberationReportType, Func<IReportingParticle, SecondaryListEntryId, Percentage>>
                {
                    {LiberationReportType.Area, (particle,id) => particle.GetAreaPercentageForReportingGroup(id)},
                    {LiberationReportType.Perimeter, (particle,id) => particle.GetPercentageOfPerimeterForReportingGroup(id)}
                };


        protected LiberationBaseFactory(ISecondaryParticles particles)
        {
            _allParticles = particles;
        }

        protected Dictionary<SecondaryListEntryId, Percentage> ComputeMineralProportionsInParticleRelativeToPopulation(
            IReportingParticle particle, IEnumerable<SecondaryListEntryId> mineralsInParticle)
        {
            var proportions = new Dictionary<SecondaryListEntryId, Percentage>();

            foreach (var id in mineralsInParticle)
            {
                var thisMineralWeight = particle.GetMineralWeightForReportingGroup(id);
                // The indexer throws KeyNotFoundException if the population has no total for this
                // id.
                var totalMineralWeight = _allParticles.TotalWeightByMineral[id];

                // Example: 2 g of a mineral in this particle out of 8 g across the population
                // gives 0.25. Percentage.Create throws if the ratio falls outside 0 to 1, allowing
                // for its small tolerance.
                var fractionOfTotalWeight = Percentage.Create(thisMineralWeight.Value / totalMineralWeight.Value);

                proportions[id] = fractionOfTotalWeight;
            }
            return proportions;
        }
    }
}
