/*
 * Holds a camera's acquisition settings and converts them to and from the shared Acquisition
 * object. The constructor keeps both detectors and builds readout, exposure and shuttering
 * parameter objects from the IOM detector alone. FromSharedAcquisition copies binning, area and
 * exposure time, then picks the shuttering mode, and only applies pre-exposure settings when that
 * mode is Manual. ToSharedAcquisition writes a smaller set back. The exposure time range is read
 * from a camera context that is created and disposed on each call.
 */
using System;
using Rendario;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    using Acquisition = Rendario.SharedObjects.Acquisition;
    /// <summary>
    /// The explicit interface members forward to protected virtual methods, so subclasses change
    /// behaviour by overriding those methods rather than the interface members.
    /// </summary>
    public class CameraAcqParams<TIomCameraDetector, TCameraDetector> : ICameraAcqParams
        where TIomCameraDetector : class, IIomCameraDetector
        where TCameraDetector : class, ICameraDetector
    {
        #region [Properties]

        protected TIomCameraDetector IomCameraDetector { get; }
        protected TCameraDetector CameraDetector { get; }
        protected ICameraReadoutParams Readout { get; }
        protected ICameraExposureParams Exposure { get; }
        protected ICameraShutteringParams Shuttering { get; }

        #endregion

        public CameraAcqParams(TIomCameraDetector iomCameraDetector, TCameraDetector cameraDetector)
        {
            // Both detectors are passed through ThrowWhenNull before the parameter objects below
            // are built from IomCameraDetector, so this assignment must come first.
            IomCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));
            CameraDetector = cameraDetector.ThrowWhenNull(nameof(cameraDetector));
            
            // Readout, exposure and shuttering are each built from the IOM detector, not from
            // CameraDetector, which is only stored and exposed.
            Readout = new CameraReadoutParams(IomCameraDetector);
            Exposure = new CameraExposureParams(IomCameraDetector);
            Shuttering = new CameraShutteringParams(IomCameraDetector);
        }
        
        #region [ICameraAcqParams]

        /// <summary>
        /// Gets the camera detector associated with these parameters.
        /// </summary>
        ICameraDetector ICameraAcqParams.CameraDetector => CameraDetector;

        /// <summary>
        /// Gets the readout parameters.
        /// </summary>
        ICameraReadoutParams ICameraAcqParams.Readout => Readout;

        /// <summary>
        /// Gets the exposure parameters.
        /// </summary>
        ICameraExposureParams ICameraAcqParams.Exposure => Exposure;

        /// <summary>
        /// Gets the shuttering parameters.
        /// </summary>
        ICameraShutteringParams ICameraAcqParams.Shuttering => Shuttering;

        /// <summary>
        /// Sets up acquisition parameters based on the Acquisition object provided.
        /// </summary>
        /// <param name="acquisitionSettings"></param>
        void ICameraAcqParams.FromSharedAcquisition(Acquisition acquisitionSettings)
        {
            FromSharedAcquisition(acquisitionSettings);
        }

        /// <summary>
        /// Returns this acquisition settings as shared acquisition.
        /// </summary>
        /// <returns>Rendario.SharedObjects.Acquisition</returns>
        Acquisition ICameraAcqParams.ToSharedAcquisition()
        {
            return ToSharedAcquisition();
        }

        /// <summary>
        /// Gets current exposure time range.
        /// </summary>
        /// <param name="minimum">retrieved minimum.</param>
        /// <param name="maximum">retrieved maximum.</param>
        void ICameraAcqParams.GetExposureTimeRange(out double minimum, out double maximum)
        {
            // One range query supplies both out values, so minimum and maximum always come from
            // the same context.
            var range = GetExposureTimeRange();

            minimum = range.Minimum;
            maximum = range.Maximum;
        }

        /// <summary>
        /// Gets current exposure time range.
        /// </summary>
        RangeData<double> ICameraAcqParams.GetExposureTimeRange()
        {
            return GetExposureTimeRange();
        }
        #endregion [ICameraAcqParams]

        #region [Protected Methods]

        /// <summary>
        /// Sets up acquisition parameters based on the Acquisition object provided.
        /// </summary>
        /// <param name="acquisitionSettings"></param>
        protected virtual void FromSharedAcquisition(Acquisition acquisitionSettings)
        {
            Readout.Binning.X = acquisitionSettings.Camera.Binning.X;
            Readout.Binning.Y = acquisitionSettings.Camera.Binning.Y;
            Readout.Area = acquisitionSettings.Camera.ReadoutArea;

            Exposure.ExposureTime = acquisitionSettings.Camera.ExposureTime;

            // The shuttering mode must be decided before the Manual check below, which reads it
            // back from Shuttering.
            Shuttering.ShutteringMode = CameraAcqParamsExtensions.OverwriteShutteringMode(acquisitionSettings, Shuttering.ShutteringMode, Shuttering.SupportedShutteringModes);

            var preExposureTime = acquisitionSettings.Camera.PreExposureTime;
            var preExposurePauseTime = acquisitionSettings.Camera.PreExposurePauseTime;

            // Outside Manual shuttering, the exposure mode and both pre-exposure times keep their
            // previous values.
            if (Shuttering.ShutteringMode == ShutteringMode.Manual)
            {
                // Set exposure mode if shuttering is manual.
                var exposureMode = ExposureMode.Manual;

                // A positive pre-exposure time wins over a pause time; for example, pre 0.2 with
                // pause 0.5 gives PreExposureTime, pre 0 with pause 0.5 gives
                // PreExposurePauseTime, and both 0 stays Manual.
                if (RangeComparer.Compare(preExposureTime, 0.0) > 0)
                {
                    exposureMode = ExposureMode.PreExposureTime;
                }
                else if (RangeComparer.Compare(preExposurePauseTime, 0.0) > 0)
                {
                    exposureMode = ExposureMode.PreExposurePauseTime;
                }

                Exposure.ExposureMode = exposureMode;
                // Both times are stored whichever exposure mode was chosen.
                Exposure.PreExposureTime = preExposureTime;
                Exposure.PreExposurePauseTime = preExposurePauseTime;
            }
        }

        /// <summary>
        /// Returns this acquisition settings as shared acquisition.
        /// </summary>
        /// <returns>Rendario.SharedObjects.Acquisition</returns>
        protected virtual Acquisition ToSharedAcquisition()
        {
            // The nested Camera initializer has no new, so it sets members on the Camera instance
            // that the Acquisition already holds. Shuttering mode and pre-exposure times are not
            // written back.
            return new Acquisition
            {
                Camera =
                {
                    PreExposureSupported = Shuttering.SupportedShutteringModes.Contains(ShutteringMode.Manual),
                    ReadoutArea = Readout.Area,
                    Binning = new System.Drawing.Point((int)Readout.Binning.X, (int)Readout.Binning.Y),
                    ExposureTime = Exposure.ExposureTime
                }
            };
        }

        /// <summary>
        /// Gets current exposure time range.
        /// </summary>
        /// <returns></returns>
        protected virtual RangeData<double> GetExposureTimeRange()
        {
            // A fresh acquisition mode and context are created on every call; the nested usings
            // dispose the context before the mode it was built from, after the range has been
            // read.
            using (var cameraAcquisitionMode = IomCameraDetector.CreateCameraAcquisitionMode(this.GetCapAcquisitionMode()))
            using (var cameraCapabilities = IomCameraDetector.CreateCameraContext(cameraAcquisitionMode.Object))
            {
                return cameraCapabilities.Object.ExposureTimeRange;
            }
        }

        #endregion

    }
}
