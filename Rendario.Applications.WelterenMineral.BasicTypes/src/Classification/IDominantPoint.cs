using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// A classified grain region as the grain builder merges it: its dominant range, its pixels
    /// and the shared boundary length to each neighbouring region.
    /// </summary>
    public interface IDominantPoint
    {
        Guid Id { get; }

        SolidSolutionCompositionalRangeId DominantCompositionalRange { get; }

        IReadOnlyDictionary<IDominantPoint, LengthMicrons> Associations { get; }

        Rectangle RegionBounds { get; }

        Point[] Perimeter { get; }

        long PixelCount { get; }

        double GreensCount { get; }

        bool IsLongAcquisition { get; }

        IReadOnlyDictionary<SolidSolutionCompositionalRangeId, VolumeWeight> ModalMineralogy { get; }

        /// <summary>
        /// A copy of the region's mask, so callers on other threads do not share it.
        /// </summary>
        byte[,,] MaskCopy();
    }
}
