namespace TemApp.OneOmp.Generic.Ceta
{
    using System.Linq;
    using Core.Shared.Utilities;
    using Core.Shared.Utilities.Extensions;
    using Core.Shared.Utilities.Interfaces;
    using Core.Shared.Utilities.Interfaces.Dispose;
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.HelperClasses;
    using Rendario.Applications.Common.Omp.Interface.Interface;
    using Rendario.Common.gen.Metadata;
    using Rendario.Imaging;
    using OneOmp.Extensions;
    using OneOmp.Generic.Camera;
    using OneOmp.Interfaces;
    using OneOmp.Interfaces.CameraCapabilities;

    /// <summary>
    ///   The CETA device.
    /// </summary>
    public class CetaCameraDetector : ContinuousAcquisitionCameraDetector<IIomCetaCameraDetector, ICetaAcqParams, ICetaCameraContext>, ICetaCameraDetector
    {
        /// <summary>Gets the revisor for the CETA cameras.</summary>
        protected virtual IRevisor<ICetaAcqParams, ICetaCameraContext> Revisor { get; } = new CetaRevisor();

        /// <summary>Initializes a new instance of the <see cref="CetaCameraDetector" /> class.</summary>
        /// <param name="disposeStack">The dispose stack.</param>
        /// <param name="instrument">The instrument.</param>
        /// <param name="iomCameraDetector">The IOM camera detector.</param>
        public CetaCameraDetector(IDisposeStack disposeStack, IInstrument instrument, IIomCetaCameraDetector iomCameraDetector) : base(disposeStack, instrument, iomCameraDetector)
        {
        }

        /// <summary>Creates the acquisition parameters with the specified defaults.</summary>
        /// <returns>The acquisition parameters with the specified defaults.</returns>
        protected override ICameraAcqParams GetDefaultAcqParams()
        {
            return new CetaAcqParams(IomCameraDetector, this);
        }

        /// <summary>Performs the acquisition of the images for the CETA acquisition parameters.</summary>
        /// <param name="acqParams">The acquisition parameters.</param>
        /// <returns>The acquired image.</returns>
        protected override RawImageResult AcquireImage(ICetaAcqParams acqParams)
        {
            // COM failures inside the lambda are reported as AcquisitionException.
            return COMUtils.Try(() =>
            {
                // Generic settings are prepared before the acquisition mode is created from the
                // acquisition parameters.
                PrepareGenericAcquisitionSettings(acqParams);

                // Both the acquisition mode and the context are disposed when the block ends, even
                // if the acquisition throws; the context is disposed first.
                using (var capCameraAcquisitionMode = CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode()))
                using (var cetaCameraContext = PrepareCameraContext(capCameraAcquisitionMode.Object, acqParams))
                {
                    return AcquireImage(capCameraAcquisitionMode.Object, cetaCameraContext.Object);
                }
            }, typeof(AcquisitionException));
        }

        /// <summary>
        ///   Creates the general camera context.
        /// </summary>
        /// <param name="cameraAcquisitionMode">
        ///   The mode of the acquisition.
        /// </param>
        /// <returns>
        ///   The general camera context.
        /// </returns>
        protected override IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode)
        {
            return IomCameraDetector.CreateCetaCameraContext(cameraAcquisitionMode);
        }

        /// <summary>
        ///   Prepares the CETA camera context for the acquisition.
        /// </summary>
        /// <param name="cameraAcquisitionMode">
        ///   The mode of the acquisition.
        /// </param>
        /// <param name="acqParams">
        ///   The acquisition parameters.
        /// </param>
        /// <returns>
        ///   The prepared CETA camera context.
        /// </returns>
        protected override IDisposable<ICetaCameraContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, ICetaAcqParams acqParams)
        {
            // The context is returned undisposed, so the caller owns it and must dispose it.
            var cetaCameraContext = IomCameraDetector.CreateCetaCameraContext(cameraAcquisitionMode);
            // The parameters are written to the context and revised against it before the context
            // is handed back.
            Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, cetaCameraContext.Object);

            return cetaCameraContext;
        }

        /// <summary>
        ///   Prepares the general camera context for the acquisition.
        /// </summary>
        /// <param name="acqParams">
        ///   The acquisition parameters.
        /// </param>
        /// <param name="cameraContext">
        ///   The general camera context.
        /// </param>
        protected override void PrepareContinuousAcquisitionCameraContext(ICetaAcqParams acqParams, ICetaCameraContext cameraContext)
        {
            // Continuous acquisition always starts from the full readout area and is set before
            // revision, so the revisor sees and can change that area.
            cameraContext.ReadoutArea = IomCameraDetector.MaximumReadOutArea;

            Revisor.SetParametersAndReviseContextForContinuousAcquisition(acqParams, cameraContext);
        }

        /// <summary>
        ///   Rectifies parameters.
        /// </summary>
        /// <param name="acqParameters">
        ///   The acquisition parameters are to be updated.
        /// </param>
        /// <param name="cameraContext">
        ///   The CETA camera context.
        /// </param>
        protected override void ReviseParameters(ICetaAcqParams acqParameters, ICetaCameraContext cameraContext)
        {
            // False selects single-acquisition revision, in contrast to the preview path.
            Revisor.ReviseParameters(acqParameters, cameraContext, false);
        }

        /// <summary>
        ///   Rectifies parameters specific for the continuous acquisition (preview).
        /// </summary>
        protected virtual void ReviseParametersForContinuousAcquisition(ICetaAcqParams acqParameters)
        {
            // A temporary mode and context exist only to revise the parameters for preview; both
            // are disposed without any acquisition being made.
            using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(acqParameters.GetCapAcquisitionMode()))
            using (var cetaCameraContext = IomCameraDetector.CreateCetaCameraContext(cameraAcquisitionMode.Object))
            {
                Revisor.ReviseParameters(acqParameters, cetaCameraContext.Object, true);
            }
        }

        /// <summary>Calculates the dose.</summary>
        /// <param name="comMetadata">The COM metadata.</param>
        /// <param name="resultImage">The result image.</param>
        /// <param name="cameraName">The camera name.</param>
        /// <returns>The dose in [e/A^2].</returns>
        protected override double? CalculateDose(IMetadata comMetadata, RawImage resultImage, string cameraName)
        {
            return Dose.CalculateForCeta(comMetadata, resultImage, cameraName);
        }

        /// <summary>Overrides Dose rate using value computed from the parameters and other metadata.</summary>
        /// <param name="context">The camera context.</param>
        /// <param name="comMetadata">The COM metadata.</param>
        /// <param name="rawImageResult">The raw image result.</param>
        protected override void OverrideDoseRate(ICetaCameraContext context, IMetadata comMetadata, RawImageResult rawImageResult)
        {
            // Default implmentation does nothing.
        }

        #region ICetaCameraDetector

        /// <summary>Rectifies parameters specific for the continuous acquisition (preview).</summary>
        /// <param name="acqParameters">The camera parameters are to be rectified.</param>
        void ICetaCameraDetector.ReviseParametersForContinuousAcquisition(ICetaAcqParams acqParameters)
        {
            ReviseParametersForContinuousAcquisition(acqParameters);
        }

        #endregion
    }
}
