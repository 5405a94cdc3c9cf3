/*
 * Describes one particle's measured perimeter, area, density, weight and the classification grains
 * it contains.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface IParticleInfo
    {
        ParticleId Id { get; }
        LengthMicrons PerimeterLength { get; }

        AreaMicronsSquared AreaMicronsSquaredIncludingInternalVoids { get; }

        Densitygcm3 Density { get; }

        WeightGrams Weight { get; }

        /// <summary>
        /// Uses the same grain-id keyed map as merged grains.
        /// </summary>
        Dictionary<GrainId,IClassificationGrain> Grains { get; }

    }
}
