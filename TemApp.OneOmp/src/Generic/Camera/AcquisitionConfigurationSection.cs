/*
 * Supplies default acquisition settings from appSettings entries named "Acquisition." plus the
 * property name. Each property access re-reads and parses its entry, and a missing or unparsable
 * entry yields the fixed default written beside that property.
 */
using System.Configuration;
using System.Globalization;
using Rendario.SharedObjects;

namespace TemApp.OneOmp.Generic.Camera
{
    /// <summary>
    /// Default camera acquisition settings, read from the application configuration (appSettings "Acquisition.&lt;name&gt;").
    /// </summary>
    public static class AcquisitionConfigurationSection
    {
        private static string Get(string name) => ConfigurationManager.AppSettings["Acquisition." + name];

        /// <summary>
        /// bool.TryParse accepts only "true" or "false", in any case; anything else, including an
        /// absent key, gives the default.
        /// </summary>
        private static bool GetBool(string name, bool defaultValue) => bool.TryParse(Get(name), out var value) ? value : defaultValue;

        /// <summary>
        /// Parsed with the integer style and the invariant culture, so "2" gives 2, while "2.5" or
        /// an empty entry gives the default.
        /// </summary>
        private static int GetInt(string name, int defaultValue) => int.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static int FramesSummed => GetInt(nameof(FramesSummed), 1);
        public static bool NoiseReduction => GetBool(nameof(NoiseReduction), false);
        /// <summary>
        /// Enum.TryParse is called without ignoring case, so a name in the wrong case does not
        /// parse and gives ReadoutMode.Normal.
        /// </summary>
        public static ReadoutMode ReadoutMode => System.Enum.TryParse(Get(nameof(ReadoutMode)), out ReadoutMode mode) ? mode : ReadoutMode.Normal;
        public static bool RollingShutter => GetBool(nameof(RollingShutter), false);
        public static bool ElectronCountingEnabled => GetBool(nameof(ElectronCountingEnabled), false);
        public static bool AlignIntegratedImageEnabled => GetBool(nameof(AlignIntegratedImageEnabled), false);
        public static int SuperResolutionFactor => GetInt(nameof(SuperResolutionFactor), 1);
    }
}
