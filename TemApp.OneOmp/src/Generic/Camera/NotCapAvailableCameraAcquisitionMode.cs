/*
 * Placeholder capability acquisition mode for cameras that offer none: every Supports flag is
 * false, IOMSource is null, and every capability getter, AcquisitionMode included, throws
 * NotSupportedException. Callers must check the matching Supports flag before reading a
 * capability.
 */
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Camera
{
    /// <summary>
    /// Not Implemented ICapCameraAcquisitionMode
    /// </summary>
    public sealed class NotCapAvailableCameraAcquisitionMode : ICapCameraAcquisitionMode
    {
        /// <summary>
        /// Singleton instance of the class
        /// </summary>
        public static ICapCameraAcquisitionMode Instance { get; } = new NotCapAvailableCameraAcquisitionMode();

        /// <summary>
        /// The private constructor keeps Instance the only object, so callers can compare against
        /// it by reference.
        /// </summary>
        private NotCapAvailableCameraAcquisitionMode()
        {
        }

        public object IOMSource { get; } = null;

        /// <summary>
        /// AcquisitionMode has no Supports flag, so reading it on this object always throws; code
        /// that may hold this object can tell it apart by comparing with Instance.
        /// </summary>
        public CapAcquisitionMode AcquisitionMode => throw new System.NotSupportedException();

        /// <summary>
        /// Each Supports flag below pairs with the property after it; all of them are false.
        /// </summary>
        public bool SupportsCameraParameters => false;

        public ICapCameraParameters CameraParameters => throw new System.NotSupportedException();

        public bool SupportsParameterValidation => false;

        public ICapParameterValidation ParameterValidation => throw new System.NotSupportedException();

        public bool SupportsExposureSettings => false;

        public ICapExposureSettingsFactory ExposureSettingsFactory => throw new System.NotSupportedException();

        public bool SupportsElectronCounting => false;

        public ICapElectronCounting ElectronCounting => throw new System.NotSupportedException();

        public bool SupportsDoseFractionPreview => false;

        public ICapDoseFractionPreview DoseFractionPreview => throw new System.NotSupportedException();

        public bool SupportsDoseFractionRecording => false;

        public ICapDoseFractionRecording DoseFractionRecording => throw new System.NotSupportedException();

        public bool SupportsDoseFractionation => false;

        public ICapDoseFractionationFactory DoseFractionation => throw new System.NotSupportedException();

        public bool SupportsAcquisitionOutput => false;

        public ICapAcquisitionOutput AcquisitionOutput => throw new System.NotSupportedException();

        public bool SupportsAcquisitionControl => false;

        public ICapAcquisitionControl AcquisitionControl => throw new System.NotSupportedException();
    }
}
