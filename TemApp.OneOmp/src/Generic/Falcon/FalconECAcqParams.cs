/*
 * Holds acquisition parameters for a Falcon EC detector and exposes that detector through the
 * Falcon EC interface. The frame count is not set by callers but comes from the detector revising
 * its context against these parameters.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;

using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Falcon
{
    public class FalconECAcqParams : FractionatingAndDirectDetectionAcqParams<IIomFalconECCameraDetector, IFalconECCameraDetector>, IFalconECAcqParams
    {
        protected override int NumberOfFrames { get; set; }

        #region IFalconECAcqParams interface

        protected override int GetNumberOfFrames()
        {
            // The frame count revised by the detector is stored back into NumberOfFrames, so later
            // reads of that property return it.
            return NumberOfFrames = CameraDetector.ReviseContextAndGetNumberOfFrames(this);
        }

        IFalconECCameraDetector IFalconECAcqParams.FalconECCameraDetector => CameraDetector;

        #endregion

        public FalconECAcqParams(IIomFalconECCameraDetector iomCameraDetector, IFalconECCameraDetector cameraDetector)
            : base(iomCameraDetector, cameraDetector)
        {
        }
    }
}
