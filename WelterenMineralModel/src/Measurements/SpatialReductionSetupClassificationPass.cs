/*
 * Gathers spatial reduction input from a classification pass over the pixels. For each pixel it
 * reads the spectrum and asks the analyser for up to 1000 candidate matches. It then flattens
 * those matches into normalised concentrations per solid solution. Each solid solution that
 * reaches DominantMineralPercentage is recorded against the pixel in the shared input. The
 * constructor rewrites several fields of the supplied analyser settings, and the pass runs only
 * when the analyser has at least one spatial-reduction solid solution enabled.
 */
namespace WelterenMineralModel.Measurements
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

    using Rendario.Applications.WelterenMineral.BasicTypes;
    using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
    using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
    using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
    using Rendario.Applications.WelterenMineral.Database;
    using Rendario.Applications.WelterenMineral.ProcessingTypes;
    using Rendario.Applications.WelterenMineral.Report.Query.Common;

    using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;

    public class SpatialReductionSetupClassificationPass : IClassificationPass
    {
        private readonly IMineralDatabase _mineralDatabase;

        private readonly SpatialReductionSettings _spatialReductionSettings;

        private readonly ISpatialReductionClassificationPassInput _spatialReductionInput;

        private readonly ICompositionalFlattenEngine _compositionalFlattener;

        /// <summary>
        /// The number of candidate matches requested from the analyser per pixel.
        /// </summary>
        private const int ClassificationResultCount = 1000;

        public ISpatialReductionClassificationPassInput SpatialReductionInput => _spatialReductionInput;

        public WelterenMineralSettings WelterenMineralSettings { get; private set; }

        public IProgressState ProgressState => ProgressStates.ClassifyNoahProgressState;

        public SpatialReductionSetupClassificationPass(
            IMineralDatabase mineralDatabase,
            IMineralEndMemberClamp mineralEndMemberClamp,
            SpatialReductionSettings spatialReductionSettings,
            WelterenMineralSettings welterenMinSettings,
            ISpatialReductionClassificationPassInput spatialReductionInput)
        {
            // Disabled settings are a caller error here; the assertion fails rather than building
            // a pass that would do nothing useful.
            Trace.Assert(spatialReductionSettings.Enabled);

            WelterenMineralSettings = welterenMinSettings;

            _spatialReductionInput = spatialReductionInput;
            _mineralDatabase = mineralDatabase;
            _spatialReductionSettings = spatialReductionSettings;
            // Built once and reused for every pixel's flattening.
            _compositionalFlattener = new CompositionalFlattenEngine(mineralDatabase, mineralEndMemberClamp);

            // The assert means Enabled is true here, so only the threshold decides. The default
            // 0.75 gives 2 minerals per spectrum, while 1.0 or more gives 1. This mutates the
            // settings object passed in, so anyone else holding it sees the change.
            WelterenMineralSettings.MaxNumMineralsPerSpectrum = spatialReductionSettings.Enabled && spatialReductionSettings.DominantMineralPercentage < 1.0 ? 2 : 1;
            WelterenMineralSettings.ErrorCalculations = Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis.ErrorCalculator.Spectum;
            WelterenMineralSettings.AllowFewerMineralsPerSpectrumFactor = 1.0;
        }

        public bool ShouldRun(IWelterenMineralAnalyser analyser)
        {
            // Any returns false for an empty list, so with no solid solutions marked for spatial
            // reduction the pass is skipped.
            return _mineralDatabase.SolidSolutionNamesForSpatialReduction.Any(analyser.GetSolidSolutionEnabled);
        }

        /// <summary>
        /// This pass neither quantifies elements nor changes EDS calibration, so these members
        /// report no work and no model.
        /// </summary>
        public bool UsesElementQuantification => false;

        public int XraysPerBatchHint => 512;

        public bool HasEdsCalibrationChanged => false;

        public IEdsDetectorCalibration EdsDetectorCalibrationModel => null;

        public VoltageKv MnFwhm => null;

        public void ClassifyPixel(IWelterenMineralAnalyser welterenMineralAnalyser, IXRayPosition pixel, IXRayReader xrayReader)
        {
            // The spectrum is fetched by X-ray id, whereas the Noah pass looks up constraints by
            // coordinate.
            var classifications = welterenMineralAnalyser.GetPossibleMatches(xrayReader.GetSpectrum(pixel.XrayId).SpectrumForClassification, ClassificationResultCount, false);
            PixelClassified(classifications, pixel);
        }

        private void PixelClassified(IEnumerable<IMineralCombinationMatch> classifications, IXRayPosition pixel)
        {
            // Materialised once so the flattening step works on a fixed list.
            var matches = classifications.ToList();
            var flattened = PointClassificationResult.Create(_compositionalFlattener, pixel, matches, null);
            // Keys are solid solution names. ToDictionary throws if two flattened entries share
            // the same name.
            AddToNoahInput(pixel, flattened.MineralConcentrationsNormalised.ToDictionary(r => r.Key.SolidSolutionName, r => r.Value.Concentration));
        }

        private void AddToNoahInput(IXRayPosition pixel, IDictionary<SolidSolutionName, double> solidSolutionComposition)
        {
            foreach (var solidSolutionFraction in solidSolutionComposition)
            {
                // The comparison is inclusive. With the default 0.75, a concentration of exactly
                // 0.75 is recorded but 0.74 is not, and a pixel may record none.
                if (solidSolutionFraction.Value >= _spatialReductionSettings.DominantMineralPercentage)
                {
                    SpatialReductionInput.AddSolidSolutionAtPixel(pixel, solidSolutionFraction.Key);
                }
            }
        }

        /// <summary>
        /// Nothing to finalise, since every result has already been written to
        /// SpatialReductionInput during ClassifyPixel.
        /// </summary>
        public void ClassificationFinished(IWelterenMineralAnalyser analyser)
        {
        }

        public void ClassificationFinished(IXRayDbContext context, IWelterenMineralAnalyser analyser)
        {
        }
    }
}
