using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Base
{
    public abstract partial class CameraDetectorBase<TIomCameraDetector, TCameraAcqParams, TCameraContext>
    {
        /// <summary>
        /// Checks acquisition parameters against the camera without changing them: Warning when the exposure time is
        /// outside the camera's range, Unchanged otherwise. Parameters the camera can not take at all throw.
        /// </summary>
        protected virtual SetupVerResult VerifySetup(TCameraAcqParams acqParams)
        {
            CheckAcqParametersPrerequisites(acqParams);
            var range = acqParams.GetExposureTimeRange();
            var exposureTime = acqParams.Exposure.ExposureTime;
            return exposureTime < range.Minimum || exposureTime > range.Maximum ? SetupVerResult.Warning : SetupVerResult.Unchanged;
        }
    }
}
