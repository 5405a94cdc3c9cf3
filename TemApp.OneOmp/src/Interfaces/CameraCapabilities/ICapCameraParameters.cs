/*
 * Exposes three camera settings (binning, fixed readout area and correction mode), each as a
 * settable current value next to an array of the values offered for it.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapCameraParameters
    {
        IResolution[] SupportedBinnings { get; }
        IResolution PixelBinning { get; set; }

        CameraReadoutArea[] SupportedFixedReadoutAreas { get; }
        CameraReadoutArea FixedReadoutArea { get; set; }

        CorrectionMode[] SupportedCorrectionModes { get; }
        CorrectionMode CorrectionMode { get; set; }
    }
}
