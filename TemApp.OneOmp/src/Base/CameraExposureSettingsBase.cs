/*
 * Exposes an IOM camera exposure-settings object as ICameraExposureSettings. The explicit
 * interface members forward to protected abstract members that subclasses implement. Exposure-time
 * reads and writes are routed through COMUtils.Try, passing CameraDetectorException and a message
 * override that names ExposureTime.
 */
namespace TemApp.OneOmp.Base
{
    #region

    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.Interface;
    using Rendario.Applications.Common.Types;
    using Rendario.Imaging.gen.Pipeline;
    using Core.Shared.Utilities.Dispose;
    using Core.Shared.Utilities.Extensions;
    using TemApp.OneOmp.IOM4;

    #endregion

    public abstract class CameraExposureSettingsBase<TIOMICameraExposureSettings> : DisposableObjectBase,
        ICameraExposureSettings
        where TIOMICameraExposureSettings : class
    {
        protected CameraExposureSettingsBase(TIOMICameraExposureSettings iomCameraExposureSettings)
        {
            // Stored as given, with no null check; IOMSource hands this same object back to
            // interface callers.
            this.IOMCameraExposureSettings = iomCameraExposureSettings;
        }

        protected TIOMICameraExposureSettings IOMCameraExposureSettings { get; }

        #region ICameraExposureSettings Members

        object ICameraExposureSettings.IOMSource => this.IOMCameraExposureSettings;

        double ICameraExposureSettings.ExposureTime
        {
            get => COMUtils.Try(() => this.ExposureTime,
                typeof(CameraDetectorException),
                x => ErrorCodes.OverrideCOMMessage(x, nameof(this.ExposureTime)));
            // The setter uses the generic Try<double> overload, because the assignment expression
            // in the lambda yields the assigned value as its result.
            set => COMUtils.Try<double>(() => this.ExposureTime = value,
                typeof(CameraDetectorException),
                x => ErrorCodes.OverrideCOMMessage(x, nameof(this.ExposureTime)));
        }

        RangeData<double> ICameraExposureSettings.SupportedExposureTimeRange => this.SupportedExposureTimeRange;
        #endregion

        protected abstract double ExposureTime { get; set; }

        protected abstract RangeData<double> SupportedExposureTimeRange { get; }
    }
}
