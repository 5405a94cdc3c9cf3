/*
 * Camera detector that hands all transfer between acquisition parameters and camera context to a
 * revisor, for single acquisitions, continuous acquisitions and parameter revision alike.
 * AcquireImage checks prerequisites, prepares generic settings, creates an acquisition mode and a
 * revised context, acquires, and then disposes both. Subclasses can swap the revisor by overriding
 * its property.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;

using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace TemApp.OneOmp.Generic.Camera
{
    /// <summary>
    /// Base class for all Detection Camera, supporting common acquisition processes.
    /// </summary>
    public class GenericCameraDetector : ContinuousAcquisitionCameraDetector<IIomCameraDetector, ICameraAcqParams, ICameraContext>,
        IGenericCameraDetector
    {
        /// <summary>
        /// Instance of IRevisor used internally
        /// </summary>
        protected virtual IRevisor<ICameraAcqParams, ICameraContext> Revisor { get; } = new Revisor();

        /// <summary>
        /// Generic Constructor. It should be called inherited Constructor.
        /// </summary>
        /// <param name="disposeStack">IDisposeStack</param>
        /// <param name="instrument">IInstrument</param>
        /// <param name="iomCameraDetector">IIomCameraDetector</param>
        public GenericCameraDetector(IDisposeStack disposeStack, IInstrument instrument, IIomCameraDetector iomCameraDetector) : base(disposeStack, instrument, iomCameraDetector)
        {
        }

        protected override void PrepareContinuousAcquisitionCameraContext(ICameraAcqParams acqParams, ICameraContext cameraContext)
        {
            // For continuous acquisition the context is supplied by the caller and only revised
            // here.
            Revisor.SetParametersAndReviseContextForContinuousAcquisition(acqParams, cameraContext);
        }

        protected override IDisposable<ICameraContext> PrepareCameraContext(ICapCameraAcquisitionMode acquisitionMode, ICameraAcqParams acqParams)
        {
            // The context is returned undisposed inside its wrapper; the caller owns it and must
            // dispose it.
            var cameraContext = CreateCameraContext(acquisitionMode);

            Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, cameraContext.Object);
            
            return cameraContext;
        }

        protected override void ReviseParameters(ICameraAcqParams acqParameters, ICameraContext cameraContext)
        {
            // Passes false, so revision here always uses the single-acquisition settings before
            // the revised values are copied back into acqParameters.
            Revisor.ReviseParameters(acqParameters, cameraContext, false);
        }

        protected override RawImageResult AcquireImage(ICameraAcqParams acqParams)
        {
            return COMUtils.Try(delegate
            {
                CheckAcqParametersPrerequisites(acqParams);

                PrepareGenericAcquisitionSettings(acqParams);

                // The context is disposed before the acquisition mode, since nested using blocks
                // unwind inner first; the image is returned before either disposal runs.
                using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(false)))
                using (var cameraContext = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams))
                {
                    return AcquireImage(cameraAcquisitionMode.Object, cameraContext.Object);
                }
            }, typeof(AcquisitionException));
        }
    }
}
