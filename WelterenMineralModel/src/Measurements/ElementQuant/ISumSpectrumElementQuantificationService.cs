using System;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    /// <summary>
    /// Service for element quantification of sum spectra
    /// </summary>
    public interface ISumSpectrumElementQuantificationService : IDisposable
    {
        /// <summary>
        /// Initialisation method. Must be called before the service is used.
        /// </summary>
        void Initialise(IXRayDbContextFactory contextFactory);
        /// <summary>
        /// Alternative to Initialise that reuses an existing context, mineral database and
        /// analysers instead of a context factory; the tileset id, mnFWHMKeV and calibration are
        /// supplied directly.
        /// </summary>
        void InitialiseFromExternalAnalyser(IXRayDbContext existingContext, IMineralDatabase mineralDatabase, IWelterenMineralAnalyser welterenMineralAnalyser, IElementalAnalyser elementAnalyser, Guid tileSetId, double mnFWHMKeV, IEdsDetectorCalibration edsXraySkywalkerCalibration);
        
        /// <summary>
        /// Settable, so the calibration can be replaced after initialisation; results computed
        /// before a change were based on the earlier value.
        /// </summary>
        IEdsDetectorCalibration EdsSkywalkerCalibration { get; set; }

        /// <summary>
        /// The TileSetId being used, shouldn't change once initialised.
        /// </summary>
        Guid TilesetId { get; }
        /// <summary>
        /// The mineral database being used, which is uninitialised until <see cref="Initialise"/> has been called.
        /// </summary>
        IMineralDatabase MineralDatabase { get; }
        /// <summary>
        /// The CompositionalRangeId for unclassified grains
        /// </summary>
        SolidSolutionCompositionalRangeId UnclassifiedCompositionalRangeId { get; }

        List<CompositionalRange> AllCompositionalRanges { get; }

        /// <summary>
        /// Original quantify method, uses the calibration data to perform the Bremsstrahlung correction.
        /// </summary>
        /// <param name="selectedCompositionalRangeId">The compositional range to use for element quant</param>
        /// <param name="sumSpectrum">The sum spectrum value to use</param>
        /// <returns>The SumSpectrumAnalysis results</returns>
        SumSpectrumAnalysis ComputeElementQuant(Guid selectedCompositionalRangeId, EmsSpectrum sumSpectrum);

        /// <summary>
        /// Return the theoretical composition of the specific mineral in weight percent.
        /// </summary>
        SumSpectrumAnalysis ComputeElementQuantFromTheoreticalBasis(Guid selectedCompositionalRangeId);

        /// <summary>
        /// Variant of ComputeElementQuant that also includes the additionalElements, given as
        /// integer ids.
        /// </summary>
        SumSpectrumAnalysis RecomputeElementQuant(Guid selectedCompositionalRangeId, EmsSpectrum spectrumForQuantification, IEnumerable<int> additionalElements);
    }
}
