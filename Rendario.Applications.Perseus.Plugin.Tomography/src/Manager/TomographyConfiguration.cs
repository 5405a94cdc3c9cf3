/*
 * Reads the EnableBatchPositionsImport flag once, at construction, from the appSettings section of
 * the configuration file belonging to this assembly's location, passing false as the fallback
 * value.
 */
using System.Configuration;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public class TomographyConfiguration : ITomographyConfiguration
    {
        public const string EnableBatchPositionsImportSettingName = "EnableBatchPositionsImport";

        public bool EnableBatchPositionsImport { get; }

	    public TomographyConfiguration()
        {
            // Uses the plugin assembly's path, so the .config file opened is the one beside this
            // assembly, not necessarily the host executable's.
            var executableFile = GetType().Assembly.Location;
            var config = ConfigurationManager.OpenExeConfiguration(executableFile);
            var appsettings = (AppSettingsSection)config.GetSection("appSettings");

            EnableBatchPositionsImport = AppSettingsHelper.GetFromAppSettingsWithFallback(
                appsettings,
                EnableBatchPositionsImportSettingName,
                false);
        }
    }
}
