/*
 * Starts and stops a dose-fraction preview, waits for its settings and shows single frames.
 */
namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapDoseFractionPreview
    {
        void Start();
        void Stop();
        ICapDoseFractionPreviewSettings WaitForPreview();
        void ViewSingle(int frameNr);
    }
}
