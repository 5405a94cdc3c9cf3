/*
 * Holds the on/off switch and two thresholds for global mineral list reduction. The parameterless
 * constructor turns it on with a minimum mineral concentration of 0.0005 and a spectral match
 * threshold of 0.97.
 */
namespace WelterenMineralModel.Measurements
{
    public class GlobalMineralReductionSettings
    {
        public GlobalMineralReductionSettings() : this(true, 0.0005, 0.97)
        {
            
        }
        public GlobalMineralReductionSettings(bool enabled, double minimumMineralConcentration, double spectralMatchThreshold=0.97)
        {
            SpectralMatchThreshold = spectralMatchThreshold;
            MinimumMineralConcentration = minimumMineralConcentration;
            Enabled = enabled;
        }

        public double SpectralMatchThreshold { get; set; }
        public double MinimumMineralConcentration { get; set; }
        public bool Enabled { get; set; }
    }
}
