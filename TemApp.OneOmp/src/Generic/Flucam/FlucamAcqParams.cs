/*
 * Stores FluCam acquisition settings and exposes them through explicit implementations of the
 * FluCam parameter interface. Exposure time and binning are not kept here; they are forwarded to
 * the base class's Exposure and Readout objects. Gain, dual exposure, second exposure time,
 * dual-exposure correction and correction mode are held in overridable protected properties.
 * FlucamRevisor later copies these values into a camera context.
 */
using Rendario.Applications.Common.Omp.Interface;

using System.Diagnostics.CodeAnalysis;

using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Flucam
{
    public class FlucamAcqParams : CameraAcqParams<IIomFlucamCameraDetector, IFluCamCameraDetector>, IFlucamAcqParams
    {
        /// <summary>
        /// Stored exactly as given; FlucamRevisor only sends it to the camera when it is nonzero.
        /// </summary>
        protected virtual double Gain { get; set; }
        protected virtual bool DualExposure { get; set; }
        protected virtual double ExposureTime2Nd { get; set; }
        protected virtual double DualExposureCorrection { get; set; }
        protected virtual FlucamCorrectionMode CorrectionMode { get; set; }



        #region IFlucamAcqParams members

        IFluCamDetector IFlucamAcqParams.FluCamDetector
        {
            get { return CameraDetector; }
        }

        double IFlucamAcqParams.ExposureTime
        {
            get { return Exposure.ExposureTime; }
            set { Exposure.ExposureTime = value; }
        }

        double IFlucamAcqParams.Gain
        {
            get { return Gain; }
            set { Gain = value; }
        }

        bool IFlucamAcqParams.DualExposure
        {
            get { return DualExposure; }
            set { DualExposure = value; }
        }

        double IFlucamAcqParams.ExposureTime2nd
        {
            get { return ExposureTime2Nd; }
            set { ExposureTime2Nd = value; }
        }

        double IFlucamAcqParams.DualExposureCorrection
        {
            get { return DualExposureCorrection; }
            set { DualExposureCorrection = value; }
        }

        FlucamCorrectionMode IFlucamAcqParams.CorrectionMode
        {
            get { return CorrectionMode; }
            set { CorrectionMode = value; }
        }

        /// <summary>
        /// Reads and writes go straight to Readout, so this value and the base-class binning cannot
        /// differ.
        /// </summary>
        IResolution IFlucamAcqParams.Binning
        {
            get { return Readout.Binning; }
            set { Readout.Binning = value; }
        }

        #endregion

        public FlucamAcqParams(IIomFlucamCameraDetector iomCameraDetector, IFluCamCameraDetector cameraDetector)
            : base(iomCameraDetector, cameraDetector) { }
    }
}
