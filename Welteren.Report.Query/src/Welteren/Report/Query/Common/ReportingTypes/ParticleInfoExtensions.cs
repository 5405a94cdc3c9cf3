/*
 * Collects the distinct mineral ids among a particle's grains. Many grains of one mineral give one
 * entry, and a particle with no grains gives an empty set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public static class ParticleInfoExtensions
    {
        public static ISet<CompositionalRangeId> UniqueMineralsWithinParticle(this IParticleInfo particle)
        {
            return new HashSet<CompositionalRangeId>(particle.Grains.Values.Select(g => g.MineralInfo.Id));
        }
    }
}
