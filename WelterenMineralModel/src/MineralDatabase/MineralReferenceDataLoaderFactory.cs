/*
 * Creates mineral reference data loaders wired to shared services, and publishes two process-wide
 * settings as static properties. The static constructor sets them to built-in defaults. Each
 * instance constructor then overwrites them from configuration parameters, falling back to those
 * same defaults. The values other code reads therefore depend on whether, and how recently, a
 * factory was constructed. Both creation methods build identical loaders.
 */
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using JetBrains.Annotations;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.Utils;

 namespace WelterenMineralModel.MineralDatabase
{
    public class MineralReferenceDataLoaderFactory : IMineralReferenceDataLoaderFactory
    {
        private const double _defaultMinimumElementConcentrationDetectionLimit = 0.05;
        private const double _edsZeroPeakCutoffEnergy = 0.26;

        /// <summary>
        /// Static and shared across all instances; callers read the values set by the most recently
        /// constructed factory.
        /// </summary>
        public static double DefaultMinimumElementConcentrationDetectionLimit { get; private set; }
        public static VoltageKv EdsZeroPeakCutoffEnergy { get; private set; }

        [NotNull] private readonly IElementSpectraService _elementSpectraService;
        [NotNull] private readonly IMineralCalculationService _mineralCalculationService;
        [CanBeNull] private readonly INearbyMineralFinderService _nearbyMineralService;
        [CanBeNull] private readonly IPeakAlignmentResampler _peakAlignmentResampler;

        /// <summary>
        /// Makes the static properties hold the defaults even if no factory instance is ever
        /// created.
        /// </summary>
        static MineralReferenceDataLoaderFactory()
        {
            DefaultMinimumElementConcentrationDetectionLimit = _defaultMinimumElementConcentrationDetectionLimit;
            EdsZeroPeakCutoffEnergy = StronglyTypedDouble<VoltageKv>.Create(_edsZeroPeakCutoffEnergy);
        }

        public MineralReferenceDataLoaderFactory(IElementSpectraService elementSpectraService,
            IMineralCalculationService mineralCalculationService, 
            [CanBeNull] INearbyMineralFinderService nearbyMineralService,
            [CanBeNull] IPeakAlignmentResampler peakAlignmentResampler)
        {
            _elementSpectraService = elementSpectraService;
            _mineralCalculationService = mineralCalculationService;
            // Both optional services may be null and are passed unchanged to every loader.
            _nearbyMineralService = nearbyMineralService;
            _peakAlignmentResampler = peakAlignmentResampler;

            DefaultMinimumElementConcentrationDetectionLimit = ConfigurationParameterParser.GetDouble(
                    "ElementalQuantification_ElementMinimumConcentration", _defaultMinimumElementConcentrationDetectionLimit);

            // The cutoff is read as a plain double and wrapped as a VoltageKv.
            EdsZeroPeakCutoffEnergy = StronglyTypedDouble<VoltageKv>.Create(ConfigurationParameterParser.GetDouble(
                    "MineralReferenceDataLoaderFactory_EdsZeroPeakCutoffEnergy", _edsZeroPeakCutoffEnergy));
        }

        public IMineralReferenceDataLoader CreateFromResultsDatabase()
        {
            return new MineralReferenceDataLoader(_mineralCalculationService, _elementSpectraService, _nearbyMineralService, _peakAlignmentResampler);
        }

        /// <summary>
        /// Builds the same loader, with the same dependencies, as CreateFromResultsDatabase.
        /// </summary>
        public IMineralReferenceDataLoader CreateFromMineralReferenceDatabase()
        {
            return new MineralReferenceDataLoader(_mineralCalculationService, _elementSpectraService, _nearbyMineralService, _peakAlignmentResampler);
        }
    }
}
