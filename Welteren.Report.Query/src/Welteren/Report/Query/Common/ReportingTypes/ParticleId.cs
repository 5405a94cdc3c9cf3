/*
 * Strongly typed particle id. Its BackgroundId is created once, on first use, by wrapping the
 * background particle id of the basic models.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class ParticleId : StronglyTypedGuid<ParticleId>
    {
        public static ParticleId BackgroundId { get; } = StronglyTypedGuid<ParticleId>.Create(Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle.BackgroundParticleId);
    }
}
