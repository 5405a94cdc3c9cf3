/*
 * Classifies each pixel with the main classification pass, but first asks the spatial reduction
 * input which solid solutions are disallowed at that pixel's X-ray coordinate. Those solid
 * solutions are then excluded from the spectrum analysis. Each pixel yields exactly one match,
 * wrapped in a list to fit the base class's per-pixel contract.
 */
namespace WelterenMineralModel.Measurements
{
    using System.Collections.Generic;

    using Rendario.Applications.WelterenMineral.BasicTypes;
    using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
    using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
    using Rendario.Applications.WelterenMineral.ProcessingTypes;
    using WelterenMineralModel.Classification;

    using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
    using Welteren.Math.CurveFitting;
    using Welteren.SpectrumProcessing.Types;

    public class NoahClassificationPass : MainClassificationPass
    {
        /// <summary>
        /// Only read here, queried once per pixel by coordinate. Whatever filled it must have done
        /// so before AnalysePixel runs.
        /// </summary>
        private readonly SpatialReductionClassificationPassInput _spatialReductionInput;

        public NoahClassificationPass(
            MainClassificationPassParams mainClassificationPassParams,
            SpatialReductionClassificationPassInput spatialReductionInput,
            IMineralDatabase mineralDatabase,
            IMineralEndMemberClamp mineralEndMemberClamp,
            ICompositionHistograms mineralHistograms,
            ISemConfiguration semConfiguration,
            IPeakFit peakFitter,
            ICurveFitFactory curveFitFactory,
            IPeakAlignmentResampler spectrumResampler)
            : base(mainClassificationPassParams, mineralDatabase, mineralEndMemberClamp, mineralHistograms, semConfiguration, peakFitter, curveFitFactory, spectrumResampler)
        {
            _spatialReductionInput = spatialReductionInput;
        }

        protected override IList<IMineralCombinationMatch> AnalysePixel(IWelterenMineralAnalyser welterenMineralAnalyser, IXRayPosition pixel, ISpectrum spectrum)
        {
            // The lookup uses XRayCoordinate, not the X-ray id, so constraints are tied to the
            // pixel's position in the image.
            var disallowedSolidSolutions = _spatialReductionInput.GetDisallowedSolidSolutions(pixel.XRayCoordinate);
            // The analyser returns a single combination match, so the result is a one-element
            // array.
            return new[] { welterenMineralAnalyser.AnalyseSpectrumWithMineralConstraint(spectrum.SpectrumForClassification, disallowedSolidSolutions, true) };
        }

        public override int XraysPerBatchHint
        {
            get
            {
                // Suggests 512 X-rays per batch, the same value the setup pass gives.
                return 512;
            }
        }
    }
}
