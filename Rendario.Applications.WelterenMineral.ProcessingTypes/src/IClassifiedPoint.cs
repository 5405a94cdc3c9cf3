using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    /// <summary>
    /// Identifies the X-ray acquisition a position's spectrum is read from.
    /// </summary>
    public interface IXRayId
    {
    }

    /// <summary>
    /// An X-ray measurement position and the image region it stands for.
    /// </summary>
    public interface IXRayPosition
    {
        Point XRayCoordinate { get; }

        IImageRegion RepresentedRegion { get; }

        int RepresentedRegionPixelCount { get; }

        IXRayId XrayId { get; }

        bool LongCountPixel { get; }
    }

    /// <summary>
    /// The classification of one X-ray point.
    /// </summary>
    public interface IClassifiedPoint
    {
        IXRayPosition Pixel { get; }

        double SpectralMatch { get; }

        double CountRate { get; }

        double RawError { get; }

        IReadOnlyDictionary<MineralVariationId, double> RawMineralConcentrations { get; }

        IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionResult> MineralConcentrationsNormalised { get; }

        double OriginalMineralConcentrationSum { get; }

        ISpectrum Spectrum { get; }

        double AreaMicronSq { get; }

        ICompositionalRange DominantCompositionalRange { get; }
    }
}
