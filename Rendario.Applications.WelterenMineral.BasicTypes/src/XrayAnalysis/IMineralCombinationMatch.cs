/*
 * Describes one candidate mineral combination for a spectrum: the mineral compositions, raw and
 * normalized, a raw error, a spectral match value and summary counts.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public interface IMineralCombinationMatch
    {
        double OriginalMineralConcentrationSum { get; }

        int NumMinerals { get; }

        string MineralNameAsString { get; }

        double RawError { get; }

        double SpectralMatch { get; }

        // these are the minerals that were part of our calibration standards
        IReadOnlyDictionary<MineralVariationId, double> MineralCompositions { get; }

        /// <summary>
        /// Has the same key and value shape that
        /// ICompositionalFlattenEngine.ComputeSolidSolutionComposition takes as its normalized
        /// input.
        /// </summary>
        IReadOnlyDictionary<MineralVariationId, double> MineralCompositionsNormalized { get; }
    }
}
