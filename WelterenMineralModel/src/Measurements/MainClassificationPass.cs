/*
 * Classifies each pixel of an EMS measurement by reading its spectrum, asking the analyser for up
 * to 20 candidate matches, and passing the result to the image updater, the composition histograms
 * and per-phase sum spectra. Each spectrum that is not dropped as low-count is also added to a
 * per-thread running total, and the per-thread totals are combined into one whole-measurement
 * spectrum when it is read. Results with more than one phase are not added to the per-phase sums.
 * A pixel's flag decides whether its spectrum goes to the long-count or the normal collection.
 * When classification ends, and global mineral list reduction is off, the merged per-phase sums
 * become mineral chemistries that align element reference spectra, and the resulting EDS
 * calibration is saved to the destination database.
 */
using Rendario.Applications.WelterenMineral.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.Measurements;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing.PeakAlignment;
using Welteren.SpectrumProcessing.Types;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using WelterenMineralModel.Classification;
using static Welteren.SpectrumProcessing.EdsCalibrationPersistence;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    ///     The main classification pass, to perform the main, single, classification of a pixel during EMS acquisition
    /// </summary>
    public class MainClassificationPass : IClassificationPass, IDisposable
    {
        // Below are application configuration keys
        private const string SumSpectraAppConfigKey = "MainClassificationPass.SumSpectraPassingPercentage";
        /// <summary>
        /// Both keys name a passing percentage that CreateSumSpectra reads. A missing or unparsable
        /// value falls back to 75, and any value is clamped to the range 0 to 100.
        /// </summary>
        private const string LongCountSumSpectraAppConfigKey = "MainClassificationPass.SumSpectraLongCountPassingPercentage";

        /// <summary>
        /// Largest number of candidate matches that AnalysePixel requests from the analyser for one
        /// pixel.
        /// </summary>
        private const int NumberOfTopMatches = 20;

        /// <summary>
        /// One instance is shared by the solid solution calculation service, the chemistry factory
        /// and every PointClassificationResult, so per-pixel results and the calibration at the end
        /// flatten compositions the same way.
        /// </summary>
        private readonly CompositionalFlattenEngine _compositionalFlattener;

        /// <summary>
        ///     Used for performing the calculation on the raw spectrum taken from the X-ray futher down the pipeline
        ///     and for getting the raw spectrum from the file.
        /// </summary>
        private readonly IXRayReader _xrayReader;

        /// <summary>
        /// ShouldRun sets Active to true on this clamp before classification uses it.
        /// </summary>
        private readonly IMineralEndMemberClamp _mineralEndMemberClamp;

        private readonly IResultImagesUpdater _imageUpdater;
        private readonly IMeasurementDataSource _measurementDataSource;
        private readonly ICompositionHistograms _mineralHistograms;
        private readonly ISemConfiguration semConfiguration;

        /// <summary>
        /// Sum of all spectra of the measurement.
        ///
        /// Asynchronous threads may be used on sections of the image; a thread local sum spectrum is used instead to speed up processing
        /// The ChuckNorrisSpectrum property joins these together.
        /// </summary>
        private Func<EmsSpectrum> _chuckNorrisEmptySpectraFactory;

        /// <summary>
        /// Holds one running sum per thread, each created by _chuckNorrisEmptySpectraFactory. Value
        /// tracking is on, so ChuckNorrisSpectrum can enumerate every thread's sum. The field stays
        /// null if no template spectrum was available.
        /// </summary>
        private ThreadLocal<EmsSpectrum> _chuckNorrisSpectra;

        /// <summary>
        /// Sums of normal pixels' spectra, keyed by the phase that each pixel was attributed to.
        /// </summary>
        private readonly SumSpectrumPerPhase<SolidSolutionCompositionalRangeId> _sumSpectraPerCompositionalRange;

        /// <summary>
        /// Sums of long-count pixels' spectra. SumSpectra merges them with the normal sums.
        /// </summary>
        private readonly SumSpectrumPerPhase<SolidSolutionCompositionalRangeId> _sumSPectraPerCompositionalRangeLongCount;

        /// <summary>
        /// Used as a concurrent set of every phase key seen in any pixel's normalised
        /// concentrations. This includes multi-phase pixels, which are never summed.
        /// </summary>
        private ConcurrentDictionary<SolidSolutionCompositionalRangeId, bool> _allPhasesDetected;

        private bool _disposed;
        private readonly double _edsDwellTimeMs;
        private readonly bool _isGlobalMineralListReductionEnabled;
        private readonly MineralSpectrumChemistryFactory _mineralSpectrumChemistryFactory;
        private readonly bool _removeLowCountXrays;
        /// <summary>
        /// Compared against a spectrum's TotalCounts when _removeLowCountXrays is set.
        /// </summary>
        private readonly double _lowCountPhotonThreshold;

        public MainClassificationPass(MainClassificationPassParams mainClassificationPassParams,
            IMineralDatabase mineralDatabase,
            IMineralEndMemberClamp mineralEndMemberClamp,
            ICompositionHistograms mineralHistograms,
            ISemConfiguration semConfiguration,
            IPeakFit peakFitter,
            ICurveFitFactory curveFitFactory,
            Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment.IPeakAlignmentResampler spectrumResampler
        )
        {
            _imageUpdater = mainClassificationPassParams.ImageUpdater;
            _measurementDataSource = mainClassificationPassParams.MeasurementDataSource;
            _compositionalFlattener = new CompositionalFlattenEngine(mineralDatabase, mineralEndMemberClamp);
            _mineralEndMemberClamp = mineralEndMemberClamp;

            SpectrumShiftFactory = new SpectrumShiftFactory(peakFitter,
                StronglyTypedDouble<VoltageKv>.Create(semConfiguration.BeamVoltageKV),
                curveFitFactory,
                spectrumResampler);

            // Only a setting that parses as an integer overrides the default of 20000.
            if (int.TryParse(ConfigurationManager.AppSettings["SumSpectrumPhotonCountThresholdForAlignment"],
                    out var sumSpectrumPhotonThreshold))
            {
                SumSpectrumPhotonCountThresholdForAlignment = sumSpectrumPhotonThreshold;
            }

            var solidSolutionCalculationService = new SolidSolutionCalculationService(_compositionalFlattener);
            _mineralSpectrumChemistryFactory = new MineralSpectrumChemistryFactory(mineralDatabase,
                solidSolutionCalculationService, _compositionalFlattener);
            
            _xrayReader = mainClassificationPassParams.XrayReader;
            WelterenMineralSettings = mainClassificationPassParams.Settings;
            _removeLowCountXrays = mainClassificationPassParams.RemoveLowCountXrays;
            _lowCountPhotonThreshold = mainClassificationPassParams.LowCountPhotonThreshold;
            // Must run after _xrayReader and _measurementDataSource are assigned. It reads the
            // template spectrum from the reader and puts the source's DebugId into the sum's
            // description.
            SetupChuckNorris();
            _sumSpectraPerCompositionalRange = CreateSumSpectra(SumSpectraAppConfigKey,
                WelterenMineralSettings.UnclassifiedSpectralMatchThreshold, _xrayReader.SemConfiguration);
            _sumSPectraPerCompositionalRangeLongCount = CreateSumSpectra(LongCountSumSpectraAppConfigKey,
                WelterenMineralSettings.UnclassifiedSpectralMatchThreshold, _xrayReader.SemConfiguration);
            _mineralHistograms = mineralHistograms;
            this.semConfiguration = semConfiguration;

            _edsDwellTimeMs = mainClassificationPassParams.EdsDwellTimeMs;
            // Pixel area is the pixel edge squared; for example, 2 microns per pixel gives 4
            // square microns per pixel.
            MicronsSquaredPerPixel = AreaMicronsSquared.Create(mainClassificationPassParams.MicronsPerPixel.Value *
                                     mainClassificationPassParams.MicronsPerPixel.Value);
            _isGlobalMineralListReductionEnabled = mainClassificationPassParams.GlobalMineralReductionSettings.Enabled;

            _allPhasesDetected = new ConcurrentDictionary<SolidSolutionCompositionalRangeId, bool>();
        }

        public SpectrumShiftFactory SpectrumShiftFactory { get; }

        public WelterenMineralSettings WelterenMineralSettings { get; private set; }

        public IProgressState ProgressState => ProgressStates.ClassifyFinalResultProgressState;

        private AreaMicronsSquared MicronsSquaredPerPixel { get; }

        public int SumSpectrumPhotonCountThresholdForAlignment { get; set; } = 20000;

        #region Implementation of IWelterenClassificationPass

        public bool ShouldRun(IWelterenMineralAnalyser analyser)
        {
            // Turning the clamp on is a side effect of this check. The pass itself runs
            // unconditionally.
            _mineralEndMemberClamp.Active = true;
            return true;
        }

        private static SumSpectrumPerPhase<SolidSolutionCompositionalRangeId> CreateSumSpectra(
            string appConfigString,
            double unclassifiedSpectralMatchThreshold,
            ISemConfiguration semConfiguration)
        {
            var specMatch = unclassifiedSpectralMatchThreshold;
            // For example, a setting of "80" becomes 0.8, "150" is clamped to 100 and becomes 1.0,
            // and a missing key uses "75" and becomes 0.75.
            var percentageString = ConfigurationManager.AppSettings[appConfigString] ?? "75";
            double passingPercentage;
            // Parsing under the invariant culture makes a value like "72.5" read the same whatever
            // the machine's locale is.
            using (CultureBlock.UseInvariantCulture())
            {
                if (!double.TryParse(percentageString, out passingPercentage))
                {
                    passingPercentage = 75;
                }
                passingPercentage = MathEx.Clamp(passingPercentage, 0, 100);
            }
            passingPercentage /= 100;
            return new SumSpectrumPerPhase<SolidSolutionCompositionalRangeId>(semConfiguration, specMatch, 1d, 100)
            {
                PassingPercentageForSum = Percentage.Create(passingPercentage)
            };
        }

        public bool UsesElementQuantification => false;

        public virtual void ClassifyPixel(IWelterenMineralAnalyser welterenMineralAnalyser, IXRayPosition pixel,
            IXRayReader xrayReader)
        {
            var xrayId = pixel.XrayId;

            var spectrum = xrayReader.GetSpectrum(xrayId);

            IList<IMineralCombinationMatch> classifications;
            // A null or zero-count spectrum is still reported, with an empty match list, so the
            // pixel appears as having no classification.
            if (spectrum?.ChannelCounts == null || spectrum.TotalCounts == 0)
            {
                // if there is no spectrum or there are no counts, nothing got past the threshold
                classifications = new List<IMineralCombinationMatch>();
            }
            else
            {
                // A low-count pixel is dropped entirely: no image, histogram or sum update. This
                // happens only when removal is enabled.
                if (_removeLowCountXrays && (spectrum.TotalCounts < _lowCountPhotonThreshold))
                {
                    // do not report classification or add to chuckNorris spectrum
                    return;
                }
                classifications = AnalysePixel(welterenMineralAnalyser, pixel, spectrum);
            }

            // Images, histograms and per-phase sums are updated first, and then the spectrum joins
            // the whole-measurement sum of the current thread.
            PixelClassified(classifications, pixel, spectrum);
            AddToChuckNorris(spectrum);
        }

        private void AddToChuckNorris(ISpectrum spectrum)
        {
            // Writes only to the current thread's sum, so pixels classified at the same time on
            // other threads do not touch it.
            _chuckNorrisSpectra.Value.Add(spectrum, _edsDwellTimeMs);
        }

        /// <summary>
        ///     Called when a pixel is classified, updates images, histograms and sum spectra.
        /// </summary>
        /// <param name="classifications">list of mineral Ids</param>
        /// <param name="pixel">Canonical X-ray position</param>
        /// <param name="spectrum">Spectrum associated with this classification</param>
        protected void PixelClassified(IList<IMineralCombinationMatch> classifications,
            IXRayPosition pixel, ISpectrum spectrum)
        {
            // Area covered by this position; for example, 4 square microns per pixel and a
            // represented region of 3 pixels gives 12 square microns.
            var microSquared = MicronsSquaredPerPixel.Value * pixel.RepresentedRegion.PixelCount;
            var classificationResult = PointClassificationResult.Create(_compositionalFlattener,
                pixel, classifications, spectrum, _edsDwellTimeMs, microSquared);
            _imageUpdater.UpdateSpatialData(classificationResult);
            // The spectral match is scaled by 100 for the histograms, so 0.93 is passed as 93.
            _mineralHistograms.UpdateHistograms(classificationResult.RawMineralConcentrations,
                classificationResult.SpectralMatch * 100);
            AddClassificationREsultToBulkDataCollection(pixel.LongCountPixel, classificationResult);
        }

        private void AddClassificationREsultToBulkDataCollection(bool longCountPixel,
            IClassifiedPoint classificationResult)
        {
            // Phases are recorded before the single-phase filter below, so phases found only in
            // mixed pixels still appear in AllPhasesDetected.
            classificationResult.MineralConcentrationsNormalised.ForEach(phase =>{_allPhasesDetected.TryAdd(phase.Key,true); });
            // Pixels that mix several phases are left out of the per-phase sums, so each sum
            // receives only spectra attributed to a single phase.
            if (classificationResult.MineralConcentrationsNormalised.Count > 1)
                return;

            
            // An Unclassified dominant range maps to the Unclassified id. Otherwise the only
            // remaining concentration key is taken as the phase.
            var phaseWithLargestContribution =
                classificationResult.DominantCompositionalRange ==
                SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange
                    ? SolidSolutionCompositionalRangeId.Unclassified
                    : classificationResult.MineralConcentrationsNormalised.First().Key;

            // The pixel's long-count flag picks which of the two collections receives the
            // spectrum.
            var spectrumPerCompositionalRange = longCountPixel ? _sumSPectraPerCompositionalRangeLongCount : _sumSpectraPerCompositionalRange;

            spectrumPerCompositionalRange.AddSpectrumToSum(phaseWithLargestContribution,
                classificationResult.Spectrum, classificationResult.SpectralMatch, phaseWithLargestContribution.AsUniqueString());
        }

        /// <summary>
        ///     Called at the end of classification to cleanly close down any connections.
        /// </summary>
        public void ClassificationFinished(IWelterenMineralAnalyser analyser)
        {
            // This overload only closes the image updater and does no calibration work.
            _imageUpdater.ClassificationFinished();
        }

        ///  <summary>
        /// Called at the end of classification; unless global mineral list reduction is enabled, aligns the EDS calibration
        /// to the sum spectra per phase and saves it in the destination DB.
        ///  </summary>
        ///  <param name="context">Database to save the EDS calibration to</param>
        /// <param name="analyser">Analyser used for the classification</param>
        public void ClassificationFinished(IXRayDbContext context, IWelterenMineralAnalyser analyser)
        {
            // Calibration alignment is skipped when global mineral list reduction is enabled. The
            // image updater is closed in both cases.
            if (!_isGlobalMineralListReductionEnabled)
                ProcessSumSpectraForEdsAlignment(context);
            _imageUpdater.ClassificationFinished();
        }

	    private void ProcessSumSpectraForEdsAlignment(IXRayDbContext destinationContext)
        {
            // The calibration status is written before the spectra are checked, so it is updated
            // even when no mineral sums exist and the method returns early.
            UpdateCalibrationStatus(destinationContext, _measurementDataSource.TileSetId, true);

            // SumSpectra merges the long-count and normal sums. GetMineralSpectra then drops the
            // Unclassified entry.
            var mineralSpectra = GetMineralSpectra(SumSpectra);
            if (!mineralSpectra.Any())
                return;

            var originalSemConfiguration = semConfiguration;

            var elementReferenceSpectra = FetchReferenceElements(destinationContext, originalSemConfiguration);

            EdsDetectorCalibrationModel = SpectrumShiftFactory.AlignElementReferencesToMineralStandards(
                originalSemConfiguration, mineralSpectra, elementReferenceSpectra);

            // Records whatever SaveCalibrationToDatabase reports, so callers can tell whether the
            // stored calibration changed.
            HasEdsCalibrationChanged =
                SaveCalibrationToDatabase(destinationContext, _measurementDataSource.TileSetId, EdsDetectorCalibrationModel, true);
        }

        private IReadOnlyList<MineralSpectrumChemistry> GetMineralSpectra(
            IReadOnlyDictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> sumSpectra)
        {
            var mineralSpectra = new List<MineralSpectrumChemistry>();
            foreach (var pair in sumSpectra)
            {
                var phaseId = pair.Key;
                var spectrum = pair.Value;
                // The Unclassified sum has no mineral chemistry, so it cannot be used as a
                // standard for alignment.
                if (phaseId == SolidSolutionCompositionalRangeId.Unclassified)
                    continue;

                mineralSpectra.Add(_mineralSpectrumChemistryFactory.Create(phaseId, spectrum));
            }

            return mineralSpectra;
        }
        private IEmsSpectrum GetTemplateSpectrum()
        {
            // The sample spectrum supplies the channel layout and energy calibration for every
            // whole-measurement sum.
            var templateSpectrum = _xrayReader.GetSampleSpectrum();
            // check file was imported correctly
            if (templateSpectrum.MnFWHMKv == null || double.IsNaN(templateSpectrum.MnFWHMKv.Value))
            {
                // A missing or NaN Mn FWHM stops construction, because every sum spectrum is built
                // with this value.
                throw new System.Exception("The qemscan xray file has not been imported correctly - likely was interrupted and resumed. Please re-export this dataset and import manually again");
            }
            return templateSpectrum;
        }
        private void SetupChuckNorris()
        {
            var templateSpectrum = GetTemplateSpectrum();
            // When no template is available, no per-thread sums are created and
            // ChuckNorrisSpectrum returns null.
            if (templateSpectrum != null)
            {
                _chuckNorrisEmptySpectraFactory = SpectrumFunc(templateSpectrum.MnFWHMKv,
                    templateSpectrum,
                    $@"Sum of all spectra for measurement: {_measurementDataSource.DebugId}");

                _chuckNorrisSpectra = new ThreadLocal<EmsSpectrum>(_chuckNorrisEmptySpectraFactory, true);
            }
        }

        private static Func<EmsSpectrum> SpectrumFunc(double? mnFWHM,
            IEmsSpectrum templateSpectrum,
            string spectrumDescription)
        {
            // Each call builds a new zero-count spectrum with the template's channel count,
            // offsets, energy per channel and beam energy, so the per-thread sums and the combined
            // total share one channel layout. For example, a 2048-channel template gives 2048 zero
            // channels. The detector angle comes from a lookup by acquisition system, not from the
            // template.
            return () => new EmsSpectrum(
                new long[templateSpectrum.ChannelCounts.Count],
                templateSpectrum.ZeroPeakChannelOffset,
                templateSpectrum.EnergyPerChannelKeV,
                templateSpectrum.BeamKeV,
                0,
                0,
                null,
                spectrumDescription,
                mnFWHM,
                templateSpectrum.ZeroPeakEnergyOffsetKeV ?? 0)
            {
                RtDet = templateSpectrum.RtDet,
                AcquisitionSystem = templateSpectrum.AcquisitionSystem,
                DetectorAngle = EdsGeometry.GetXrayDetectorAngleBackup(templateSpectrum.AcquisitionSystem),
            };
        }

        #endregion

        public EmsSpectrum ChuckNorrisSpectrum
        {
            get
            {
                if (_chuckNorrisSpectra == null)
                {
                    return null;
                }
                // Starting from a new empty spectrum and adding each thread's sum leaves the
                // per-thread sums unchanged when the property is read.
                var chuckNorris = _chuckNorrisEmptySpectraFactory();
                foreach (var threadSum in _chuckNorrisSpectra.Values)
                {
                    chuckNorris.Add(threadSum, _edsDwellTimeMs);
                }
                return chuckNorris;
            }
        }

        public List<SolidSolutionCompositionalRangeId> AllPhasesDetected
        {
            get
            {
                // Returns a copied list, so phases added after the read are not reflected in it.
                return _allPhasesDetected.Select(phase => phase.Key).ToList();
            }
        }

        public ICompositionHistograms CompositionHistograms => _mineralHistograms;

        [Obsolete]
        public IEnumerable<SolidSolutionName> DisallowedSolidSolutionsForDebugging { get; set; }

        public bool HasEdsCalibrationChanged { get; private set; }
        public IEdsDetectorCalibration EdsDetectorCalibrationModel { get; private set; }

        /// <summary>
        /// Null until an EDS calibration has been aligned at the end of classification.
        /// </summary>
        public VoltageKv MnFwhm => EdsDetectorCalibrationModel?.PeakSpreadModel.MnFwhm;

        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> SumSpectra
        {
            get
            {
                // Combines the long-count and normal collections each time the property is read.
                return SumSpectrumPerPhase<SolidSolutionCompositionalRangeId>.CombineMultipleResults(_sumSPectraPerCompositionalRangeLongCount, _sumSpectraPerCompositionalRange);
            }
        }

        protected virtual IList<IMineralCombinationMatch> AnalysePixel(
            IWelterenMineralAnalyser welterenMineralAnalyser,
            IXRayPosition pixel,
            ISpectrum spectrum)
        {
            // Asks for up to NumberOfTopMatches candidates for the spectrum's classification form,
            // passing true and the obsolete disallowed list through unchanged.
            return welterenMineralAnalyser.GetPossibleMatches(spectrum.SpectrumForClassification,
                NumberOfTopMatches,
                true,
                DisallowedSolidSolutionsForDebugging);
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MainClassificationPass()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // The ThreadLocal is released only on an explicit Dispose. The finalizer path
                // skips it.
                _chuckNorrisSpectra.Dispose();
            }

            _disposed = true;
        }
        #endregion

        /// <summary>
        /// Suggested number of X-rays per batch; derived passes may override it.
        /// </summary>
        public virtual int XraysPerBatchHint => 512;
    }
}
