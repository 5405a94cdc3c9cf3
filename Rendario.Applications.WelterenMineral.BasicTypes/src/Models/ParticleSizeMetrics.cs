using System;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The size measures of one particle, worked out from the merged outline of its grains.
    /// </summary>
    public class ParticleSizeMetrics
    {
        public ParticleSizeMetrics(Guid particleId, SizeMetricsBase sizeMetrics)
        {
            ParticleId = particleId;
            SizeMetrics = sizeMetrics;
        }

        /// <summary>
        /// No measures: nothing is written for it.
        /// </summary>
        public static ParticleSizeMetrics CreateEmpty(Guid particleId)
        {
            return new ParticleSizeMetrics(particleId, null);
        }

        public Guid ParticleId { get; }

        public SizeMetricsBase SizeMetrics { get; }
    }
}
