/*
 * Holds one particle as measured. The id, the total area counting internal voids, the perimeter,
 * the density and the weight are given to the constructor and never change, while Grains starts
 * empty and callers fill it. Weight and density are stored as passed, not derived from the grains,
 * so ReportingParticle can show them beside the totals it sums from merged grains.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;
using System.Collections.Generic;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public sealed class ParticleInfo : IParticleInfo
    {
        public ParticleInfo(ParticleId id, Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared totalArea, Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons perimeterLength, Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 density, Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams weight)
        {
            Id = id;
            AreaMicronsSquaredIncludingInternalVoids = totalArea;
            PerimeterLength = perimeterLength;
            Density = density;
            Weight = weight;
            Grains = new Dictionary<GrainId, IClassificationGrain>();
        }

        public ParticleId Id { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons PerimeterLength { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared AreaMicronsSquaredIncludingInternalVoids { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 Density { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.WeightGrams Weight { get; }

        /// <summary>
        /// Public mutable dictionary keyed by GrainId. UniqueMineralsWithinParticle reads its
        /// values, and an empty dictionary yields an empty set.
        /// </summary>
        public Dictionary<GrainId, IClassificationGrain> Grains { get; }

        public override string ToString()
        {
            return $"{Id}, {Grains.Count} grains, {AreaMicronsSquaredIncludingInternalVoids}, {Weight}, ({Density})";
        }
    }
}
