/*
 * Holds fixed application-wide strings: the application, company and product display names, and
 * the name of the JSON settings file.
 */
namespace WelterenMineralModel
{
    public class Constants
    {
        public const string ApplicationName = "Welteren Mineral Analyser";
        public const string CompanyName = "Brimerel Fisher Scientific";
        public const string NanominName = "Brimerel Scientific Nanomin";
        public const string ZafConfigFile = @"appsettings.json";
    }
}
