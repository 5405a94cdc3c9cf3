/*
 * Sets where dose-fraction recordings go through a path and a file prefix, and whether an
 * integrated image is saved, next to a read-only support flag.
 */
namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapDoseFractionRecording
    {
        string RelativePath { get; set; }
        string FileNamePrefix { get; set; }
        string RelativeFileName { get; }
        bool SupportSavingIntegratedImage { get; }
        bool SaveIntegratedImage { get; set; }
    }
}
