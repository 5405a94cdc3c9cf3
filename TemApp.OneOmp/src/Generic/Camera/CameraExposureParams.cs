/*
 * Holds a camera's exposure settings (mode, exposure time, pre-exposure time and pre-exposure
 * pause) as stored values with no validation. Explicit ICameraExposureParams members forward to
 * protected properties, so subclasses can reach the same state. The pre-exposure ranges come from
 * virtual methods that return 0 to 0 unless overridden. An instance can only be built for a
 * non-null detector that does not report pre-exposure support.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    public class CameraExposureParams : ICameraExposureParams
    {
        protected IIomCameraDetector IomCameraDetector { get; }

        protected ExposureMode ExposureMode { get; set; }

        protected double ExposureTime { get; set; }

        protected double PreExposureTime { get; set; }

        protected double PreExposurePauseTime { get; set; }

        /// <summary>
        /// The detector is null-checked and stored first. Then a detector whose SupportsPreExposure
        /// is true makes construction throw AcquisitionException.
        /// </summary>
        public CameraExposureParams(IIomCameraDetector iomCameraDetector)
        {
            IomCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));

            if (iomCameraDetector.SupportsPreExposure)
            {
                throw new AcquisitionException("PreExposure is currently not supported.");
            }
        }

        /// <summary>
        /// Returns a zero-width range from 0 to 0. A subclass with a real pre-exposure limit
        /// overrides this method.
        /// </summary>
        protected virtual RangeData<double> GetPreExposureTimeRange()
        {
            return new RangeData<double>(0, 0);
        }

        protected virtual RangeData<double> GetPreExposurePauseTimeRange()
        {
            return new RangeData<double>(0, 0);
        }

        #region ICameraExposureParams Interface

        ExposureMode ICameraExposureParams.ExposureMode
        {
            get => ExposureMode;
            set => ExposureMode = value;
        }

        double ICameraExposureParams.ExposureTime
        {
            get => ExposureTime;
            set => ExposureTime = value;
        }

        double ICameraExposureParams.PreExposureTime
        {
            get => PreExposureTime;
            set => PreExposureTime = value;
        }

        double ICameraExposureParams.PreExposurePauseTime
        {
            get => PreExposurePauseTime;
            set => PreExposurePauseTime = value;
        }

        /// <summary>
        /// Splits the RangeData from the virtual method into min and max, so an override shows up
        /// in this out-parameter form as well.
        /// </summary>
        void ICameraExposureParams.GetPreExposureTimeRange(out double min, out double max)
        {
            var minMax = GetPreExposureTimeRange();

            min = minMax.Minimum;
            max = minMax.Maximum;
        }

        RangeData<double> ICameraExposureParams.GetPreExposureTimeRange()
        {
            return GetPreExposureTimeRange();
        }

        void ICameraExposureParams.GetPreExposurePauseTimeRange(out double min, out double max)
        {
            var minMax = GetPreExposurePauseTimeRange();

            min = minMax.Minimum;
            max = minMax.Maximum;
        }

        RangeData<double> ICameraExposureParams.GetPreExposurePauseTimeRange()
        {
            return new RangeData<double>(0, 0);
        }

        #endregion
    }
}
