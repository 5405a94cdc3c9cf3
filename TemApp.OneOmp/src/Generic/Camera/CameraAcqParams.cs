/*
 * Binds the generic acquisition parameters to the non-generic detector interfaces, so callers need
 * not supply type arguments.
 */
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    public class CameraAcqParams : CameraAcqParams<IIomCameraDetector, ICameraDetector> 
    {
        public CameraAcqParams(IIomCameraDetector iomCameraDetector, ICameraDetector cameraDetector) : base(iomCameraDetector, cameraDetector)
        {
        }
    }
}
