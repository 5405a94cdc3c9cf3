/*
 * Classifies each X-ray pixel against the full mineral list and builds two things from the
 * results: an area modal per compositional range in SolidSolutionModal, and a sum spectrum per
 * range in _sumSpectrumPerSolidSolution. The constructor changes the shared settings object and
 * the end-member clamp for this pass. ClassifyPixel sends every pixel through PixelClassified,
 * which feeds both accumulators. Once classification is over, ClassificationFinished uses the sum
 * spectra to align the EDS detector calibration. It then uses the modal to choose which
 * compositional ranges stay enabled in the database, the clamp and the analyser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.BasicTypes.Measurements;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing;
using Welteren.SpectrumProcessing.PeakAlignment;
using Welteren.SpectrumProcessing.Types;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// Classification Pass to perform the global mineral list reduction.  Primarily this involves:
    /// Classifying every pixel against the mineral list.
    /// The mineral list is then reduced to only those solid solution entries present above the minimum concentration after the run.
    /// </summary>
    public sealed class BruceLeeClassificationPass : IClassificationPass
    {
        private readonly IMineralDatabase _mineralDatabase;
        private readonly IMineralEndMemberClamp _mineralEndMemberClamp;
        private readonly GlobalMineralReductionSettings _globalMineralReductionSettings;
        private readonly CompositionalFlattenEngine _compositionalFlattenEngine;
        private readonly ISemConfiguration _semConfiguration;
        private readonly Guid _tilesetId;
        /// <summary>
        /// Holds one summed spectrum per compositional range, plus an Unclassified entry.
        /// SumSpectra exposes them to the EDS alignment in ProcessSumSpectraForEdsAlignment.
        /// </summary>
        private readonly SumSpectrumPerPhase<SolidSolutionCompositionalRangeId> _sumSpectrumPerSolidSolution;
        private readonly MineralSpectrumChemistryFactory _mineralSpectrumChemistryFactory;

        public SpectrumShiftFactory SpectrumShift { get; }
        /// <summary>
        /// Collects the normalised concentrations of every pixel. Its BulkValuePercent decides
        /// SolidSolutionsToRetain and the preferred solid solutions given to the clamp.
        /// </summary>
        private SampleProperties.BulkSolidSolutionArea SolidSolutionModal { get; set; }
        /// <summary>
        /// Sum spectra with fewer total counts than this are left out of the EDS alignment. An app
        /// setting of the same name replaces this default when it parses as an int.
        /// </summary>
        public int SumSpectrumPhotonCountThresholdForAlignment { get; set; } = 20000;

        public BruceLeeClassificationPass(Guid tilesetId,
                                            IMineralDatabase mineralDatabase,
                                            IMineralEndMemberClamp mineralEndMemberClamp,
                                            GlobalMineralReductionSettings globalMineralReductionSettings,
                                            WelterenMineralSettings welterenMinSettings,
                                            ISemConfiguration semConfiguration,
                                            IPeakFit peakFitter,
                                            ICurveFitFactory curveFitFactory,
                                            IPeakAlignmentResampler spectrumResampler)
        {
            // This is read before the settings object is changed below, so the sum-spectrum
            // accumulator keeps the caller's unclassified threshold rather than the reduction
            // pass's spectral match threshold.
            var unclassifiedThreshold = welterenMinSettings.UnclassifiedSpectralMatchThreshold;
            // Besides the assert, the explicit throw below rejects a disabled reduction setting at
            // construction.
            Trace.Assert(globalMineralReductionSettings.Enabled);
            if (globalMineralReductionSettings.Enabled == false)
            {
                throw new ArgumentException("Expected that the global mineral list reduction settings are enabled, but found they were not",
                                            "globalMineralReductionSettings");
            }

            _tilesetId = tilesetId;
            _mineralDatabase = mineralDatabase;
            _mineralEndMemberClamp = mineralEndMemberClamp;
            _globalMineralReductionSettings = globalMineralReductionSettings;
            _semConfiguration = semConfiguration;

            // The beam voltage sets up the shift factory that later aligns element reference
            // spectra to the mineral sum spectra.
            VoltageKv beamVoltageKv = VoltageKv.Create(semConfiguration.BeamVoltageKV);
            SpectrumShift = new SpectrumShiftFactory(peakFitter, beamVoltageKv, curveFitFactory, spectrumResampler);

            // Configure the global mineral reduction
            SolidSolutionModal = new SampleProperties.BulkSolidSolutionArea(mineralDatabase);

            // Process data for peak alignment
            _compositionalFlattenEngine = new CompositionalFlattenEngine(mineralDatabase, mineralEndMemberClamp);

            // The settings are a reference type, since a member is assigned through the property.
            // The assignments below therefore change the caller's object, and every other holder
            // of it sees the reduction threshold and the limit of one mineral per spectrum.
            WelterenMineralSettings = welterenMinSettings;
            WelterenMineralSettings.UnclassifiedSpectralMatchThreshold = globalMineralReductionSettings.SpectralMatchThreshold;
            WelterenMineralSettings.MaxNumMineralsPerSpectrum = 1;
            WelterenMineralSettings.AllowFewerMineralsPerSpectrumFactor = 1.0;

            // A missing or non-numeric value makes TryParse fail and leaves the default of 20000.
            // A value of "15000" would lower the alignment threshold to 15000.
            var configString = System.Configuration.ConfigurationManager.AppSettings["SumSpectrumPhotonCountThresholdForAlignment"];
            if (int.TryParse(configString, out var threshold))
            {
                SumSpectrumPhotonCountThresholdForAlignment = threshold;
            }
            
            // The clamp is switched off for this pass. The same clamp object was handed to the
            // flatten engine above, and ClassificationFinished later gives it preferred solid
            // solutions.
            mineralEndMemberClamp.Active = false;

            _sumSpectrumPerSolidSolution = new SumSpectrumPerPhase<SolidSolutionCompositionalRangeId>(semConfiguration,
                                                                                                      unclassifiedThreshold, 1, 100);

            // The calculation service and the chemistry factory share the flatten engine that
            // pixel classification uses. Sum spectra turned into chemistries for alignment are
            // therefore flattened the same way.
            var solidSolutionCalculationService = new SolidSolutionCalculationService(_compositionalFlattenEngine);
            _mineralSpectrumChemistryFactory = new MineralSpectrumChemistryFactory(_mineralDatabase,
                                                                                   solidSolutionCalculationService,
                                                                                   _compositionalFlattenEngine);
        }

        public WelterenMineralSettings WelterenMineralSettings { get; private set; }

        /// <summary>
        /// This method checks if mineral concentration is greater than given threshold and return true if conditions is met.
        /// </summary>
        /// <param name="mineralAreaPercent">Area percentage of the mineral</param>
        /// <param name="minimumMineralConcentration"></param>
        private static bool IsMineralAboveBruceLeeConcentrationThreshold(double mineralAreaPercent, double minimumMineralConcentration)
        {
            // The comparison is strict. With a minimum of 0.5, an area of exactly 0.5 is dropped
            // and 0.51 is kept.
            return mineralAreaPercent > minimumMineralConcentration;
        }

        /// <summary>
        /// This method checks if mineral concentration is greater than zero and check if this mineral is present in list
        /// of mineral names(Solid Solution Name) that needs to cover trace amount and return true or false based on condition.
        /// </summary>
        /// <param name="solidSolution">Solid Solution Name</param>
        /// <param name="mineralAreaPercent">Area percentage of the mineral</param>
        private bool IsMineralTraceAndHasAtLeastOnePixel(SolidSolutionName solidSolution, double mineralAreaPercent)
        {
            // A solid solution listed for trace amounts is kept for any nonzero area, however
            // small. An area of zero still drops it.
            return mineralAreaPercent > 0
                && _mineralDatabase.SolidSolutionNamesForTraceAmounts.Contains(solidSolution);
        }

        /// <summary>
        /// This method checks if mineral exceed concentration and which can be used for next pass.
        /// </summary>
        /// <param name="solidSolution">Solid Solution Name</param>
        /// <param name="mineralAreaPercent">Area percentage of the mineral</param>
        private bool ShouldMineralReamainEnabledForNextClassificationPass(SolidSolutionName solidSolution,
                                                                          double mineralAreaPercent)
        {
            // Either rule keeps a range. With a minimum of 1.0, an area of 0.2 survives only if
            // its solid solution is in the trace list.
            return IsMineralAboveBruceLeeConcentrationThreshold(mineralAreaPercent, _globalMineralReductionSettings.MinimumMineralConcentration)
                || IsMineralTraceAndHasAtLeastOnePixel(solidSolution, mineralAreaPercent);
        }


        /// <summary>
        /// Performs the same reduction as the overload below but skips EDS alignment, so this
        /// overload never sets EdsDetectorCalibrationModel or HasEdsCalibrationChanged.
        /// </summary>
        [Obsolete]
        public void ClassificationFinished(IWelterenMineralAnalyser welterenMineralAnalyser)
        {
            if (_globalMineralReductionSettings.Enabled)
            {
                var solidSolutionCompositionalRangeIdsToKeep = SolidSolutionsToRetain;
                _mineralDatabase.SetEnabledCompositionalRanges(solidSolutionCompositionalRangeIdsToKeep);
                _mineralEndMemberClamp.SetPreferredSolidSolutionsFromBruceLee(_mineralDatabase, SolidSolutionModal.BulkValuePercent);
                welterenMineralAnalyser.EnabledSolidSolutions = solidSolutionCompositionalRangeIdsToKeep.Select(cr => cr.SolidSolutionName).Distinct();
            }
        }

        /// <summary>
        /// This method aligns the EDS calibration to the sum spectra and enables only the solid solutions to retain.
        /// </summary>
        /// <param name="destinationContext">Database context</param>
        /// <param name="welterenMineralAnalyser">Analyser whose enabled solid solutions are updated</param>
        public void ClassificationFinished(IXRayDbContext destinationContext, IWelterenMineralAnalyser welterenMineralAnalyser)
        {
            if (_globalMineralReductionSettings.Enabled)
            {
                // Alignment uses every range's sum spectrum that passed the count threshold,
                // whether or not that range is retained afterwards.
                ProcessSumSpectraForEdsAlignment(destinationContext);

                // The getter rebuilds the list on every read, so it is read once here and the same
                // list drives both the database and the analyser.
                var solidSolutionCompositionalRangeIdsToKeep = SolidSolutionsToRetain;
                _mineralDatabase.SetEnabledCompositionalRanges(solidSolutionCompositionalRangeIdsToKeep);
                _mineralEndMemberClamp.SetPreferredSolidSolutionsFromBruceLee(_mineralDatabase, SolidSolutionModal.BulkValuePercent);
                // One solid solution name can own several compositional ranges, so Distinct gives
                // the analyser one entry per name.
                welterenMineralAnalyser.EnabledSolidSolutions = solidSolutionCompositionalRangeIdsToKeep.Select(cr => cr.SolidSolutionName).Distinct();
            }
        }

        /// <summary>
        /// This method gets the spectrum with enough photon count and updates the Calibration status.
        /// </summary>
        /// <param name="destinationContext">Database context</param>
        private void ProcessSumSpectraForEdsAlignment(IXRayDbContext destinationContext)
        {
            // The status is written before any spectra are checked, so it is set even when the
            // early return below skips the alignment.
            EdsCalibrationPersistence.UpdateCalibrationStatus(destinationContext, _tilesetId, true);

            var mineralSpectrumChemistries = GetMineralSpectra(SumSpectra);
            // If no sum spectrum qualifies, nothing is aligned or saved. The calibration model
            // then keeps its earlier value, which is null on a first call, and MnFwhm returns
            // null.
            if (mineralSpectrumChemistries.Any() == false)
            {
                return;
            }

            var elementReferenceSpectra = EdsCalibrationPersistence.FetchReferenceElements(destinationContext, _semConfiguration);
            EdsDetectorCalibrationModel = SpectrumShift.AlignElementReferencesToMineralStandards(_semConfiguration,
                                                                                        mineralSpectrumChemistries,
                                                                                        elementReferenceSpectra);

            // The flag takes the result of the save, so it only changes when an alignment was
            // actually produced.
            HasEdsCalibrationChanged = EdsCalibrationPersistence.SaveCalibrationToDatabase(destinationContext,
                                                                                    _tilesetId,
                                                                                    EdsDetectorCalibrationModel, true);

        }

        public bool HasEdsCalibrationChanged { get; private set; }
        public IEdsDetectorCalibration EdsDetectorCalibrationModel { get; private set; }
        public VoltageKv MnFwhm => EdsDetectorCalibrationModel?.PeakSpreadModel.MnFwhm;


        /// <summary>
        /// This method mange the sum spectra by removing the spectra having less photon count in negotiable range.
        /// </summary>
        /// <param name="sumSpectra">Converted dictionary SumSpectraEntity to SumSpectrumDictionary</param>
        private IReadOnlyList<MineralSpectrumChemistry> GetMineralSpectra(IReadOnlyDictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> sumSpectra)
        {
            List<MineralSpectrumChemistry> mineralSpectra = new List<MineralSpectrumChemistry>();
            foreach (KeyValuePair<SolidSolutionCompositionalRangeId, EmsSpectrum> spectra in sumSpectra)
            {
                SolidSolutionCompositionalRangeId solidSolutionCompositionalRangeId = spectra.Key;
                EmsSpectrum sumSpectrum = spectra.Value;
                // Unclassified pixels are summed under this key, which names no solid solution
                // range, so this key is never turned into a chemistry.
                if (solidSolutionCompositionalRangeId == SolidSolutionCompositionalRangeId.Unclassified)
                {
                    continue;
                }

                // Only spectra strictly below the threshold are skipped. With the default of
                // 20000, a sum of 19999 counts is left out and one of exactly 20000 is used.
                if (sumSpectrum.TotalCounts < SumSpectrumPhotonCountThresholdForAlignment)
                {
                    continue;
                }

                mineralSpectra.Add(_mineralSpectrumChemistryFactory.Create(solidSolutionCompositionalRangeId,
                                                                            sumSpectrum));
            }

            return mineralSpectra;
        }

        /// <summary>
        /// This method determine solid solution which can be used in next run and determined with porosity plausibility.
        /// </summary>
        public List<SolidSolutionCompositionalRangeId> SolidSolutionsToRetain
        {
            get
            {
                // The modal maps compositional range ids to area values, and each entry is judged
                // by its solid solution name and its area.
                var bulkValuePercent = SolidSolutionModal.BulkValuePercent;
                // A database solid solution counts as porosity when its first compositional range
                // has the porosity id. All of that solid solution's ranges are then collected.
                var porosityCompositionalRangeIds = _mineralDatabase.SolidSolutionCompositionalRangeIds
                                    .Where(s => s.Value.First().CompositionalRange.Id
                                             == BusinessConstants.Porosity_CompositionalRangeId)
                                    .SelectMany(o => o.Value)
                                    .ToList();
                // Porosity ranges are appended whatever their area, so they stay enabled even when
                // no pixel was classified as porosity.
                return bulkValuePercent.Where(mineralArea =>
                                                ShouldMineralReamainEnabledForNextClassificationPass(mineralArea.Key.SolidSolutionName, mineralArea.Value))
                                                .Select(row => row.Key)
                                    .Concat(porosityCompositionalRangeIds)
                                    .ToList();
            }
        }

        public IProgressState ProgressState => ProgressStates.MineralListReductionProgressState;

        public bool ShouldRun(IWelterenMineralAnalyser analyser)
        {
            return true;
        }

        public bool UsesElementQuantification => false;

        public void ClassifyPixel(IWelterenMineralAnalyser welterenMineralAnalyser, IXRayPosition pixel, IXRayReader xrayReader)
        {
            IXRayId xrayId = pixel.XrayId;
            var spectrum = xrayReader.GetSpectrum(xrayId);
            IMineralCombinationMatch classification;
            // A missing spectrum, missing channel counts or a zero total gives a null match
            // without calling the analyser. The pixel still goes through PixelClassified.
            if (spectrum == null || spectrum.ChannelCounts == null || spectrum.TotalCounts == 0L)
            {
                classification = null;
            }
            else
            {
                var matches = welterenMineralAnalyser.AnalyseSpectrum(spectrum.SpectrumForClassification);
                classification = matches;
            }
            // Wrapping the match in a one-element array means a null match arrives as a list
            // holding null rather than as an empty list.
            PixelClassified(new[] { classification }, pixel, spectrum);
        }


        private void PixelClassified(IEnumerable<IMineralCombinationMatch> classifications,
                                     IXRayPosition pixel, ISpectrum spectrum)
        {
            // A null sequence becomes an empty list, while a sequence that holds a null element is
            // kept as it is.
            var matches = classifications?.ToList() ?? new List<IMineralCombinationMatch>();

            var classificationResult =
                PointClassificationResult.Create(_compositionalFlattenEngine,
                                                 pixel,
                                                 matches,
                                                 spectrum,
                                                 0d,
                                                 0d);

            
            // Every pixel is added to the modal before any sum spectrum, including pixels whose
            // spectrum was never analysed.
            SolidSolutionModal.AddPixel(classificationResult.MineralConcentrationsNormalised);

            AddClassificationREsultToBulkDataCollection(classificationResult);
        }

        private void AddClassificationREsultToBulkDataCollection(IClassifiedPoint classificationResult)
        {
            // Pixels whose dominant range is unclassified are summed under the Unclassified key,
            // which GetMineralSpectra later skips.
            if (classificationResult.DominantCompositionalRange == SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange)
            {
                var compositionalRangeId = SolidSolutionCompositionalRangeId.Unclassified;

                _sumSpectrumPerSolidSolution.AddSpectrumToSum(compositionalRangeId,
                                                              classificationResult.Spectrum,
                                                              classificationResult.SpectralMatch,
                                                              compositionalRangeId.AsUniqueString());
            }
            // This check is independent of the one above. Only a pixel with exactly one normalised
            // concentration adds its spectrum to that range's sum. Pixels split across two or more
            // ranges, or with no concentrations, add nothing here.
            if (classificationResult.MineralConcentrationsNormalised.Count == 1)
            {
                var compositionalRangeId = classificationResult.MineralConcentrationsNormalised.First().Key;
                _sumSpectrumPerSolidSolution.AddSpectrumToSum(compositionalRangeId,
                                                              classificationResult.Spectrum,
                                                              classificationResult.SpectralMatch,
                                                              compositionalRangeId.AsUniqueString());
            }
        }

        public Dictionary<SolidSolutionCompositionalRangeId, EmsSpectrum> SumSpectra => _sumSpectrumPerSolidSolution.SumSpectraPerMineral;

        public void Dispose()
        {
            _sumSpectrumPerSolidSolution?.Dispose();
        }

        public int XraysPerBatchHint => 1024;
    }
}
