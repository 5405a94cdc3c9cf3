/*
 * Describes what one camera acquisition mode offers: the mode itself, then pairs of a Supports
 * flag and a capability object for parameters, validation, exposure, electron counting,
 * dose-fraction preview, recording, fractionation, output and control. Nothing in the interface
 * ties a flag to its property, so what a property returns while its flag is false is left to each
 * implementer.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapCameraAcquisitionMode
    {
        CapAcquisitionMode AcquisitionMode { get; }

        bool SupportsCameraParameters { get; }
        ICapCameraParameters CameraParameters { get; }

        bool SupportsParameterValidation { get; }
        ICapParameterValidation ParameterValidation { get; }

        bool SupportsExposureSettings { get; }
        ICapExposureSettingsFactory ExposureSettingsFactory { get; }

        bool SupportsElectronCounting { get; }
        ICapElectronCounting ElectronCounting { get; }

        bool SupportsDoseFractionPreview { get; }
        ICapDoseFractionPreview DoseFractionPreview { get; }

        bool SupportsDoseFractionRecording { get; }
        ICapDoseFractionRecording DoseFractionRecording { get; }

        bool SupportsDoseFractionation { get; }
        ICapDoseFractionationFactory DoseFractionation { get; }

        bool SupportsAcquisitionOutput { get; }
        ICapAcquisitionOutput AcquisitionOutput { get; }

        bool SupportsAcquisitionControl { get; }
        ICapAcquisitionControl AcquisitionControl { get; }
    }
}
