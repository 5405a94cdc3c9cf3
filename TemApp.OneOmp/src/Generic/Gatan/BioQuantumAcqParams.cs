using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;

using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Gatan
{
    /// <summary>
    /// Acquisition parameters for BioQuantum cameras. The frame count is derived from the exposure
    /// time after the detector has revised it.
    /// </summary>
    public class BioQuantumAcqParams : FractionatingAndDirectDetectionAcqParams<IIomBioQuantumCameraDetector, IBioQuantumCameraDetector>, IBioQuantumAcqParams
    {
        #region MEMBERS

        protected override int NumberOfFrames { get; set; }

        #endregion

        #region INTERFACE: IBioQuantumAcqParams

        IBioQuantumCameraDetector IBioQuantumAcqParams.BioQuantumCameraDetector => CameraDetector;

        #endregion INTERFACE: IBioQuantumAcqParams

        #region CTORS

        public BioQuantumAcqParams(IIomBioQuantumCameraDetector iomCameraDetector, IBioQuantumCameraDetector cameraDetector)
            : base(iomCameraDetector, cameraDetector)
        {
        }

        #endregion

        #region OVERRIDES

        protected override int GetNumberOfFrames()
        {
            //Revise parameters. This is required to correct the exposure time to one of the allowed values,
            //in case of any inconsistency with the pre-loaded acquisition conditions. For example, if the image
            //is acquired with a CCD Shutter during an exposure shorter than 0.5 sec it must be corrected
            //to the shortest allowed exposure (this was not done, up to firmware 3.32, but is required
            //since firmware 3.35)
            CameraDetector.ReviseParameters(this);
            // Frame count is the revised exposure divided by the default frame time, truncated
            // toward zero. Decimal arithmetic keeps values such as 1.0 / 0.025 from falling just
            // below 40 and truncating to 39. Exposures shorter than one frame give 0.
            return NumberOfFrames = (int)((decimal)Exposure.ExposureTime / (decimal)GetDefaultFrameTime());
        }

        #endregion OVERRIDES

        #region PRIVATE METHODS

        private double GetDefaultFrameTime()
        {
            // Any camera type other than K3 uses the K2 frame time.
            return CameraDetector.CameraType == BioQuantumCameraDetectorType.K3 ? Constants.DefaultFrameTimeK3 : Constants.DefaultFrameTimeK2;
        }

        #endregion PRIVATE METHODS
    }
}
