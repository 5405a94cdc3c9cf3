using System.Configuration;
using System.Globalization;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// Reads tuning values from the program's appSettings; a missing or unreadable value gives the
    /// default. Numbers are read in the invariant culture.
    /// </summary>
    public static class ConfigurationParameterParser
    {
        public static double GetDouble(string key, double defaultValue)
        {
            var text = ConfigurationManager.AppSettings[key];
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
    }
}
