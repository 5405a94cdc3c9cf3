using System.Configuration;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Falcon
{
    /// <summary>
    /// Tells whether the EF-Falcon camera service runs (appSetting "EfFalconServiceAvailable", default true) and the
    /// name of the Ceta it replaces (appSetting "EfFalconCameraName").
    /// </summary>
    public class EfFalconServiceAvailabilityProvider : IEfFalconServiceAvailabilityProvider
    {
        public bool IsAvailable => !bool.TryParse(ConfigurationManager.AppSettings["EfFalconServiceAvailable"], out var value) || value;

        public string CameraName => ConfigurationManager.AppSettings["EfFalconCameraName"] ?? "EF-Falcon";
    }
}
