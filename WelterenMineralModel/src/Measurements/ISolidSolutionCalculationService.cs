/*
 * Declares a service that derives figures for a single solid-solution species. The species is
 * identified by a compositional range and a position within it, and is looked up through the given
 * mineral database. From these it gives a density, a reference spectrum and a reference assay, and
 * the calibration property sets which detector calibration the spectra are passed through.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;

namespace WelterenMineralModel.Measurements
{
    public interface ISolidSolutionCalculationService
    {
        /// <summary>
        /// The detector calibration the calculated reference spectra are put through; none when null.
        /// </summary>
        IEdsDetectorCalibration EdsSkywalkerCalibration { get; set; }

        /// <summary>
        /// Gives the density of the species found at the given position within the compositional
        /// range.
        /// </summary>
        double SolidSolutionDensity(IMineralDatabase mineralDatabase, SolidSolutionCompositionalRangeId compositionalRangeId, PointSingle speciesPosition);

        /// <summary>
        /// Builds the reference spectrum for the same species inputs, passed through the
        /// calibration set on the service when that calibration is not null.
        /// </summary>
        MineralReferenceSpectrum CalculateReferenceSpectrum(
            IMineralDatabase mineralDatabase,
            SolidSolutionCompositionalRangeId compositionalRangeId,
            PointSingle speciesPosition);

        /// <summary>
        /// Gives the species' elemental data keyed by an integer, and the SortedList keeps the
        /// entries in ascending key order.
        /// </summary>
        SortedList<int, ElementalData> CalculateReferenceAssay(
            IMineralDatabase mineralDatabase,
            SolidSolutionCompositionalRangeId compositionalRangeId,
            PointSingle speciesPosition);
    }
}
