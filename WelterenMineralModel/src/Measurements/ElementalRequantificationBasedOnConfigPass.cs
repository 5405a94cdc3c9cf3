/*
 * Recomputes elemental quantification for single X-ray pixels, using ZAF parameters read from an
 * appsettings.json file under local application data. Keys that are missing or unparsable fall
 * back to the defaults in ElementalQuantificationParameters.Empty. Each thread lazily gets its own
 * copy of ElementAnalyser configured with those parameters, so ElementAnalyser must be set before
 * the first call to RequantificateElements. ShouldRequantificate decides whether a pass is needed
 * by comparing the stored parameters with those given and by checking whether any quantified
 * elements exist. Dispose releases every per-thread copy.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Abstractions;
using IFileSystem = System.IO.Abstractions.IFileSystem;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    public sealed class ElementalRequantificationBasedOnConfigPass : IElementalRequantificationPass, IDisposable
    {
        /// <summary>
        /// trackAllValues is true so that Dispose can reach the copy made for each thread through
        /// Values.
        /// </summary>
        private ThreadLocal<IElementalAnalyser> _spectralEngineThreadLocal;
        private readonly ElementalQuantificationParameters _elementalQuantificationParamsFromConfiguration;
        private readonly bool _enableCorrectionNormalisation;
        private IFileSystem _fileSystem;

        public ElementalRequantificationBasedOnConfigPass(IFileSystem fileSystem)
        {
            _spectralEngineThreadLocal = new ThreadLocal<IElementalAnalyser>(SpectralEngineFactory, /*trackAllValues:*/ true);
            _fileSystem = fileSystem;

            // Throws FileNotFoundException when the settings file is absent, so the pass cannot be
            // constructed without it.
            Dictionary<string, string> settings = ReadAppSettingsJson();
            _elementalQuantificationParamsFromConfiguration = new ElementalQuantificationParameters
            {
                EnableCorrections = GetConfigValueOrDefault("Zaf_EnableCorrections", zaf => zaf.EnableCorrections, settings),
                TakeoffAngle = GetConfigValueOrDefault("Zaf_TakeoffAngle", zaf => zaf.TakeoffAngle, settings),
                AbsorptionCorrectionMethod = GetConfigValueOrDefault("Zaf_AbsorptionCorrectionMethod", zaf => zaf.AbsorptionCorrectionMethod, settings),
                BackscatterCoefficientMethod = GetConfigValueOrDefault("Zaf_BackscatterCoefficientMethod", zaf => zaf.BackscatterCoefficientMethod, settings),
                ElementMinimumConcentration = GetConfigValueOrDefault("ElementalQuantification_ElementMinimumConcentration", zaf => zaf.ElementMinimumConcentration, settings),
                FluorescenceCorrectionMethod = GetConfigValueOrDefault("Zaf_FluorescenceCorrectionMethod", zaf => zaf.FluorescenceCorrectionMethod, settings),
                PathLengthMethod = GetConfigValueOrDefault("Zaf_PathLengthMethod", zaf => zaf.PathLengthMethod, settings),
                Phi0EquationMethod = GetConfigValueOrDefault("Zaf_Phi0EquationMethod", zaf => zaf.Phi0EquationMethod, settings),
                ApplyZafToCarbon = GetConfigValueOrDefault("Zaf_ApplyZafToCarbon", zaf => zaf.ApplyZafToCarbon, settings),
                AtomicNumberCorrectionMethod = GetConfigValueOrDefault("Zaf_AtomicNumberCorrectionMethod", zaf => zaf.AtomicNumberCorrectionMethod, settings),
                MeanIonizationPotentialMethod = GetConfigValueOrDefault("Zaf_MeanIonizationPotentialMethod", zaf => zaf.MeanIonizationPotentialMethod, settings),
                MinimumRawCarbonConcentration = GetConfigValueOrDefault("Zaf_MinimumRawCarbonConcentration", zaf => zaf.MinimumRawCarbonConcentration, settings),
                NormaliseZafCorrectedResult = GetConfigValueOrDefault("Zaf_NormaliseZafCorrectedResult", zaf => zaf.NormaliseZafCorrectedResult, settings),
                UseTwoPassZafCorrections = GetConfigValueOrDefault("Zaf_UseTwoPassZafCorrections", zaf => zaf.UseTwoPassZafCorrections, settings),
            };

            // Read from the application configuration rather than from the JSON file; a missing or
            // unparsable entry leaves normalisation on.
            _enableCorrectionNormalisation = bool.TryParse(ConfigurationManager.AppSettings["ElementalRequantificationBasedOnConfigPass_EnableCompositionNormalisation"], out bool val) ? val : true;
        }

        /// <summary>
        /// Element analyser for requantification
        /// </summary>
        public IElementalAnalyser ElementAnalyser { get; set; }
        /// <summary>
        /// Elemental quantification parameters after recalculation, it can be different from previous pass
        /// </summary>
        public ElementalQuantificationParameters UsedElementalQuantificationParameters => _elementalQuantificationParamsFromConfiguration;

        public bool ShouldRequantificate(IXRayDbContext context, ElementalQuantificationParameters elementalQuantificationParams)
        {
            // The result depends on how ElementalQuantificationParameters defines the != operator.
            var parametersChanged = _elementalQuantificationParamsFromConfiguration != elementalQuantificationParams;
            var productMappingCount = context.GetRowCount<QuantifiedElement>();
            // Example: matching parameters with zero QuantifiedElement rows still gives true,
            // because there are no stored results to reuse.
            var needRecalculation = parametersChanged || productMappingCount == 0;

            return needRecalculation;
        }

        /// <summary>
        /// Recalculate elemental quantification (using ZAF earlier after pass1 using best guess ROIs)
        /// </summary>
        public IEnumerable<QuantifiedElement> RequantificateElements(IXRayReader xrayReader, IXRayId pixelXrayId, bool enableZafCorrections)
        {
            // Any other IXRayId type makes the method throw rather than return an empty result.
            var xrayId = pixelXrayId as Maps.XRayPositionAndSpectrum;
            if (xrayId == null)
            {
                throw new InvalidOperationException("Only XRayPositionAndSpectrum is supported");
            }

            var pixel = xrayId.MeasuredPoint;

            var xraySpectrum = xrayReader.GetSpectrum(pixelXrayId).SpectrumForClassification;

            // Reading Value runs SpectralEngineFactory the first time on each thread, then reuses
            // that thread's copy.
            var compositions = _spectralEngineThreadLocal.Value.AnalyseSpectrum(xraySpectrum);
            // Only the first composition is used; a null or empty result yields no elements.
            var composition = compositions?.FirstOrDefault();
            if (composition == null)
            {
                return Enumerable.Empty<QuantifiedElement>();
            }
            else
            {
                if (_enableCorrectionNormalisation)
                {
                    // Scales the composition so its results total 100 before the values are read
                    // below.
                    composition.NormaliseResultsTo100();                    
                }
                // ToList builds the list once, so a caller enumerating it twice does not rerun the
                // selector.
                return composition.MineralComposition.Select(x => new QuantifiedElement(pixel, x.Key, GetElementIntensity(x.Value, enableZafCorrections))).ToList();
            }
        }

        /// <summary>
        /// With ZAF enabled this picks the corrected weight percentage; otherwise it picks the
        /// uncorrected peak-ratio concentration.
        /// </summary>
        private static double GetElementIntensity(ElementalData elementData, bool enableZafCorrections)
        {
            if (enableZafCorrections)
            {
                return elementData.ElementWeightPercentage;
            }
            else
            {
                return elementData.PeakRatio.Concentration;
            }
        }

        /// <summary>
        /// Read settings from Nanomin appsettings.json and store them in a dictionary for easy access.
        /// </summary>
        private Dictionary<string, string> ReadAppSettingsJson()
        {
            // The path is built through the injected file system, so a fake file system can supply
            // the file.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var nanominDirectory = _fileSystem.Path.Combine(localAppData, "Brimerel Scientific Nanomin");
            var appSettingsFile = _fileSystem.Path.Combine(nanominDirectory, "appsettings.json");

            if (!_fileSystem.File.Exists(appSettingsFile))
            {
                throw new System.IO.FileNotFoundException("The appsettings.json file could not be found.");
            }

            // The whole file is read as one flat map of string keys to string values.
            var settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(_fileSystem.File.ReadAllText(appSettingsFile));
            return settings;
        }

        /// <summary>
        /// Returns a specified value from the loaded AppSettings.json.
        /// If the value does not exist or if the value is invalid,
        /// the default value for the parameter will be returned.
        /// </summary>
        private static T GetConfigValueOrDefault<T>(string key, System.Func<ElementalQuantificationParameters, T> valueSelector, Dictionary<string, string> settings)
        {
            // Invariant culture makes a value such as "1.5" parse the same on machines whose
            // locale uses a comma as the decimal separator.
            using (CultureBlock.UseInvariantCulture())
            {
                if (settings.TryGetValue(key, out string value))
                {
                    // A value of an unsupported type gives default(T), such as 0 or false; an
                    // unparsable one falls back to the parameter default, as a missing key does.
                    try
                    {
                        // Numeric converters report bad text as an exception that wraps a
                        // FormatException, hence the InnerException test; any other exception
                        // propagates to the constructor.
                        return Convert<T>(value);
                    }
                    catch (Exception ex) when (ex is FormatException || ex.InnerException is FormatException)
                    {
                    }
                }

                // Keys that are missing or unparsable take their value from
                // ElementalQuantificationParameters.Empty.
                return valueSelector.Invoke(ElementalQuantificationParameters.Empty);
            }
        }

        private static T Convert<T>(string input)
        {
            try
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                if (converter != null)
                {
                    return (T)converter.ConvertFromString(input);
                }
                return default(T);
            }
            catch (NotSupportedException)
            {
                return default(T);
            }
        }

        IElementalAnalyser SpectralEngineFactory()
        {
            // Locking on ElementAnalyser serialises CreateCopy when several threads make their
            // first request at once. The lock throws if ElementAnalyser has not been set.
            lock (ElementAnalyser)
            {
                var elementAnalyser = ElementAnalyser.CreateCopy();
                // Every copy gets the configuration parameters, which are the ones
                // UsedElementalQuantificationParameters reports.
                ConfigureZafParams(elementAnalyser, _elementalQuantificationParamsFromConfiguration);
                return elementAnalyser;
            }
        }

        void ConfigureZafParams(IElementalAnalyser spectralEngine, ElementalQuantificationParameters elementalQuantificationParams)
        {
            spectralEngine.ElementalQuantificationParameters = elementalQuantificationParams;
        }

        public void Dispose()
        {
           // Disposes each thread's analyser copy before the ThreadLocal itself. The null checks
           // and the cleared field let Dispose run a second time without error.
           _spectralEngineThreadLocal?.Values.ForEach(sae => sae.Dispose());
           _spectralEngineThreadLocal?.Dispose();
           _spectralEngineThreadLocal = null;
        }
    }
}
