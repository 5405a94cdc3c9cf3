/*
 * Reports the current exposure settings, checks and creates settings by ExposureSettingsType, and
 * offers a typed creator for time-based settings, whose interface also extends
 * ICameraExposureSettings.
 */
using Rendario.Applications.Common.Omp.Interface.Interface;

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapExposureSettingsFactory
    {
        ICapExposureSettings ExposureSettings { get; }

        bool SupportsExposureSettings(ExposureSettingsType type);
        ICapExposureSettings CreateExposureSettings(ExposureSettingsType type);

        // Convenient methods for specific types
        ICapExposureSettingsTimeBased CreateExposureSettingsTimeBased();
    }

    public interface ICapExposureSettingsTimeBased : ICapExposureSettings, ICameraExposureSettings
    {
        /// <summary>
        /// A nullable double, so null can stand for having no estimate, apart from any numeric
        /// frame time.
        /// </summary>
        double? EstimatedFrameTime { get; }
    }
}
