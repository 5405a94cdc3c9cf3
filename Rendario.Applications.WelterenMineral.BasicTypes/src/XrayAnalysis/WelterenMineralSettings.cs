/*
 * Groups the tunable options for mineral analysis as mutable properties serialized with
 * Newtonsoft.Json. The two enum settings carry StringEnumConverter, so they are written by member
 * name rather than number, and renaming an enum member stops saved files using the old name from
 * loading. Every other property uses the default conversion.
 */
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class WelterenMineralSettings
    {
        public double AllowFewerMineralsPerSpectrumFactor { get; set; }
        public double SolidSolutionNegativeMix { get; set; }
        public double MaximumOvervoltageRatio { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public QuantificationStep QuantificationMethod { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ErrorCalculator ErrorCalculations { get; set; }
        public double OxygenErrorGain { get; set; }
        public int DownsampleSpectraCountsForAnalysis { get; set; }
        public bool EnableDownsampleSpectraCountsForAnalysis { get; set; }
        public double MinimumMineralConcentrationPerSpectrum { get; set; }
        public double ChannelDifferencePowerCoefficient { get; set; }
        public double UnclassifiedSpectralMatchThreshold { get; set; }
        public int MaxNumMineralsPerSpectrum { get; set; }
        public double NonUniformProcessingReferenceEnergyKv { get; set; }
    }
}
