/*
 * Base of all exposure settings; Type tells which ExposureSettingsType an instance carries.
 */
namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapExposureSettings
    {
        ExposureSettingsType Type { get; }
    }
}
