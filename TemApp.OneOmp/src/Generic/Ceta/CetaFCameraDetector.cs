using System;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Types;
using Rendario.Common.gen.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Imaging.Pipeline;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Extensions;
using Dose = Rendario.Applications.Common.Omp.Interface.HelperClasses.Dose;

namespace TemApp.OneOmp.Generic.Ceta
{
    ///<summary>
    /// Represents a general Ceta F camera detector.
    ///</summary>
    public class CetaFCameraDetector
        : CameraDetectorBase<IIomCetaFCameraDetector, ICetaFAcqParams, ICetaFCameraContext>
            , ICetaFCameraDetector
    {
        /// <summary>
        /// Gets the camera offload service.
        /// </summary>
        /// <value>
        /// The camera offload service.
        /// </value>
        private Omp.Shared.DMP.CameraOffloadServiceWrapper CameraOffloadServiceWrapper
        {
            get
            {
                // The wrapper is created once on first access and reused through the property
                // cache, so every acquisition registers fractions with the same offload service
                // instance.
                return CacheProperty(() => new Omp.Shared.DMP.CameraOffloadServiceWrapper());
            }
        }

        #region [Fractionating]

        /// <summary>
        /// Gets the maximum number of fractions that are expected to be found in the <see cref="IFractionating" /> device.
        /// </summary>
        /// <value>
        /// The maximum number of fractions that are expected to be found in the <see cref="IFractionating" /> device.
        /// </value>
        protected virtual int MaximumNumberOfDoseFractions => IomCameraDetector.MaximumNumberOfDoseFractions;

        /// <summary>
        /// Gets the exposure time of a frame in seconds.
        /// </summary>
        /// <value>
        /// The exposure time of a frame in seconds.
        /// </value>
        protected virtual double FrameTime
        {
            get
            {
                // Base Ceta F cannot report a frame time; a subclass that supports fractionating
                // by time must override this, otherwise IFractionating.FrameTime throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the multiplier used to calculate alignment of the reported number of fractions in machines
        /// which support Varidistant (FringeFree) correction.
        /// </summary>
        /// <value>
        /// The multiplier used to calculate alignment of the reported number of fractions.
        /// </value>
        protected virtual int MultiplierForAlignedFractions => 1;

        #endregion

        /// <summary>
        /// Gets the Ceta F revisor.
        /// </summary>
        protected virtual IRevisor<ICetaFAcqParams, ICetaFCameraContext> Revisor { get; } = new CetaFRevisor();

        /// <summary>
        /// Initializes a new instance of the <see cref="CetaFCameraDetector" /> class.
        /// </summary>
        /// <param name="disposeStack">The dispose stack.</param>
        /// <param name="instrument">The instrument.</param>
        /// <param name="iomCameraDetector">The iom camera detector.</param>
        public CetaFCameraDetector(IDisposeStack disposeStack, IInstrument instrument, IIomCetaFCameraDetector iomCameraDetector)
            : base(disposeStack, instrument, iomCameraDetector)
        {
        }

        #region [CameraDetectorBase]

        /// <summary>
        /// Retrieves default acquisition parameters for <see cref="CetaFCameraDetector" />.
        /// </summary>
        protected override ICameraAcqParams GetDefaultAcqParams()
        {
            return new CetaFAcqParams(IomCameraDetector, this);
        }

        /// <summary>
        /// Revises the parameters and updates the values provided in acquisition parameters
        /// to support valid values.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <exception cref="CameraDetectorException">Error while revising parameters.</exception>
        protected override void ReviseParameters(ICetaFAcqParams acqParams)
        {
            // COM failures inside the revision are rethrown as CameraDetectorException with a
            // fixed message, so callers see one exception type whatever the hardware reported.
            COMUtils.Try(() =>
            {
                // The context is built for the acquisition mode chosen without preview; both the
                // mode and the context are disposed before returning, so the revised values live
                // only in acqParams.
                using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(false)))
                using (var capabilities = IomCameraDetector.CreateCetaFCameraContext(cameraAcquisitionMode.Object))
                {
                    Revisor.ReviseParameters(acqParams, capabilities.Object, false);
                }
            },
                typeof(CameraDetectorException),
                e => "Error while revising parameters.");
        }

        /// <summary>
        /// Revises the context and returns the Number Of Frames.
        /// </summary>
        /// <param name="acqParams"></param>
        /// <returns></returns>
        protected virtual int ReviseContextAndGetNumberOfFrames(ICetaFAcqParams acqParams)
        {
            // The context is prepared and revised for dose fraction recording regardless of the
            // mode in acqParams, so the frame count always reflects that mode.
            return COMUtils.Try(() =>
            {
                using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(CapAcquisitionMode.DoseFractionRecording))
                using (var context = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams))
                {
                    // PrepareCameraContext has already revised once; this repeats the same
                    // revision on the same context before the frame count is read.
                    Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, context.Object);

                    // The frame count must be read before the using blocks dispose the context.
                    return context.Object.NumberOfFrames;
                }
            });
        }

        /// <summary>
        /// Acquires image based on provided parameters.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <returns></returns>
        /// <exception cref="AcquisitionException">
        /// Dose protector activated. Please adjust optics settings.
        /// or
        /// </exception>
        protected override RawImageResult AcquireImage(ICetaFAcqParams acqParams)
        {
            return COMUtils.Try(() =>
            {
                // Generic settings are applied before the acquisition mode and context are
                // created, so the context is built against the prepared instrument state.
                PrepareGenericAcquisitionSettings(acqParams);

                // The mode is wrapped as shared disposable because the asynchronous fraction
                // registration below may still need it after this using block ends.
                using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode()).ToSharedDisposable())
                using (var context = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams))
                {
                    var rawImageResult = AcquireImage(cameraAcquisitionMode.Object, context.Object);

                    // Fraction files exist only when intermediate images were requested and the
                    // mode can record dose fractions; otherwise nothing is registered.
                    if(acqParams.Readout.IntermediateImages && cameraAcquisitionMode.Object.SupportsDoseFractionRecording)
                        cameraAcquisitionMode.RegisterFractionsFileAsync(CameraOffloadServiceWrapper, acqParams.FractionStorageParameters, Name,
                            acqParams.FractionStorageParameters.FileNamePrefix);
                    return rawImageResult;
                }
            },
                typeof(AcquisitionException),
                e =>
                {
                    // A dose protector trip is logged and replaced by a message telling the user
                    // to change optics, rather than passing the raw hardware text.
                    if (IsDoseProtectorException(e))
                    {
                        Log.Developer2.Error(nameof(AcquireImage), $"{e.Message}");
                        return "Dose protector activated. Please adjust optics settings.";
                    }
                    
                    // An empty hardware message is replaced with a generic one so the
                    // AcquisitionException never carries a blank message.
                    return string.IsNullOrEmpty(e.Message) ? "Error while acquiring CCD image." : e.Message;
                });
        }

        /// <summary>
        /// Prepares and updates the Camera Context based on provided parameters.
        /// </summary>
        /// <param name="cameraAcquisitionMode">The camera acquisition mode.</param>
        /// <param name="acqParams">The acq params.</param>
        /// <returns></returns>
        protected override IDisposable<ICetaFCameraContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, ICetaFAcqParams acqParams)
        {
            // The returned context is owned by the caller, who must dispose it; it leaves here
            // already revised against acqParams.
            var context = IomCameraDetector.CreateCetaFCameraContext(cameraAcquisitionMode);
            Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, context.Object);
            return context;
        }

        /// <summary>
        /// Calculates dose if possible.
        /// </summary>
        /// <param name="comMetadata">The com metadata.</param>
        /// <param name="resultImage">The result image.</param>
        /// <param name="cameraName">Name of the camera.</param>
        /// <returns></returns>
        protected override double? CalculateDose(IMetadata comMetadata, RawImage resultImage, string cameraName)
        {
            return Dose.CalculateForCeta(comMetadata, resultImage, cameraName);
        }

        /// <summary>
        /// Overides the dose rate if it was not the same for the whole acquisition performed.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="comMetadata">The com metadata.</param>
        /// <param name="rawImageResult">The raw image result.</param>
        protected override void OverrideDoseRate(ICetaFCameraContext context, IMetadata comMetadata, RawImageResult rawImageResult)
        {
            // Nothing to do by default.
        }

        #endregion

        #region [IFractionating]

        /// <summary>
        /// Stores the intermediate images definition.
        /// </summary>
        /// <param name="subframeParams">The subframe parameters.</param>
        protected virtual void SaveIntermediateImagesDefinition(ISubFrameParams subframeParams)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region [IPreview]

        /// <summary>
        /// Acquire Image for Preview set.
        /// </summary>
        /// <param name="acqParams"></param>
        /// <returns></returns>
        protected virtual RawImageResult AcquirePreviewImage(ICetaFAcqParams acqParams)
        {
            return COMUtils.Try(() =>
                {
                    // As in AcquireImage, generic settings come first, but the mode is chosen for
                    // preview and no fraction files are registered.
                    PrepareGenericAcquisitionSettings(acqParams);

                    using (var cameraAcquisitionMode = CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(true)))
                    using (var context = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams))
                    {
                        return AcquirePreviewImage(cameraAcquisitionMode.Object, context.Object);
                    }
                },
                 typeof(AcquisitionException),
                e =>
                {
                    if (IsDoseProtectorException(e))
                    {
                        Log.Developer2.Error(nameof(AcquirePreviewImage), $"{e.Message}");
                        return "Dose protector activated. Please adjust optics settings.";
                    }
                    
                    // Unlike full acquisition, any non dose protector failure gets this fixed
                    // message and the hardware text is dropped.
                    return "Error while acquiring Preview set.";
                });
        }

        /// <summary>
        /// Acquires the preview image based on a provided acquisition mode and camera context
        /// </summary>
        /// <param name="cameraAcquisitionMode"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        protected virtual RawImageResult AcquirePreviewImage(ICapCameraAcquisitionMode cameraAcquisitionMode, ICetaFCameraContext context)
        {
            var acquisitionTask = IomCameraDetector.CreateAcquisitionAndPreviewTask(cameraAcquisitionMode);
            using (var previewImageFilter = new SnapshotFilter())
            {
                // The preview context must be attached to the task before Start, together with the
                // camera context.
                var previewContext = IomCameraDetector.CreatePreviewContext(cameraAcquisitionMode);

                acquisitionTask.Object.Context = context;
                acquisitionTask.Object.PreviewContext = previewContext;

                var imageSource = PipelineSource.FromIPipelineSource(context.Output);

                // The snapshot filter is connected to the context output before the task starts,
                // so the preview frame is not missed.
                previewImageFilter.Input.Connect(imageSource);

                RaiseAcquisitionStateChanged(CameraAcquisitionState.Acquiring);

                try
                {
                    acquisitionTask.Object.Start();

                    // Blocks until the preview is available; the state is reported as Idle only after
                    // this returns, even though the task may keep running.
                    acquisitionTask.Object.WaitForPreview();
                }
                finally
                {
                    RaiseAcquisitionStateChanged(CameraAcquisitionState.Idle);
                }

                using (var resultImage = previewImageFilter.GetImage())
                {
                    var comMetadata = previewImageFilter.GetCOMMetadata(Name);
                                    
                    // The preview dose uses the same formula as full acquisitions.
                    var dose = CalculateDose(comMetadata, resultImage, Name);

                    // The filter is disconnected only after the image and metadata have been read
                    // from it.
                    previewImageFilter.Input.Disconnect();

                    var resultRawImage = new RawImageUtilities().RecodeImage(resultImage);

                    // The task stays alive inside the preview set for later fraction access; with
                    // no fractionation the fraction count is 0.
                    var rawImageResult = new RawImageResult(resultRawImage, new PreviewRawImageSet(acquisitionTask, context.Fractionation?.NumberOfFractions ?? 0), comMetadata, Instrument.MetadataConverterHelper, null)
                    {
                        Dose = dose
                    };

                    // The task's reference to the context is cleared because the caller disposes
                    // that context after this method returns.
                    acquisitionTask.Object.Context = null;

                    return rawImageResult;
                }
            }
        }

        #endregion [IPreview]

        #region [ICetaFCameraDetector]

        /// <summary>
        /// Revises the context and returns the number of frames.
        /// </summary>
        /// <param name="acqParams">The acqParams.</param>
        int ICetaFCameraDetector.ReviseContextAndGetNumberOfFrames(ICetaFAcqParams acqParams)
        {
            return ReviseContextAndGetNumberOfFrames(acqParams);
        }

        #endregion [ICetaFCameraDetector]

        #region [IFractionatingDevice]

        /// <summary>
        /// Gets a value indicating whether this instance can calculate the equidistant fractionation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can calculate the equidistant fractionation; otherwise, <c>false</c>.
        /// </value>
        bool IFractionating.SupportsEquidistantFractionation => true;

        /// <summary>
        /// Gets a value indicating whether this instance calculates varidistant fractionation.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance calculates varidistant fractionation; otherwise, <c>false</c>.
        /// </value>
        bool IFractionating.SupportsVaridistantFractionation => false;

        /// <summary>
        /// Gets a value indicating whether the current implementation have eer fractionation.
        /// </summary>
        /// <value>
        /// True if the current implementation have eer fractionation; otherwise, false.
        /// </value>
        bool IFractionating.SupportsEerFractionation => false;

        /// <summary>
        /// Gets the maximum number of fractions that are expected to be found in the <see cref="IFractionating" /> device.
        /// </summary>
        /// <value>
        /// The maximum number of fractions that are expected to be found in the <see cref="IFractionating" /> device.
        /// </value>
        int IFractionating.MaximumNumberOfDoseFractions => MaximumNumberOfDoseFractions;

        /// <summary>
        /// Gets the exposure time of a frame.
        /// </summary>
        /// <value>
        /// The exposure time of a frame.
        /// </value>
        double IFractionating.FrameTime => FrameTime;

        /// <summary>
        /// Gets the multiplier used to calculate alignment of the reported number of fractions in machines
        /// which support Varidistant (FringeFree) correction.
        /// </summary>
        /// <value>
        /// The multiplier used to calculate alignment of the reported number of fractions.
        /// </value>
        int IFractionating.MultiplierForAlignedFractions => MultiplierForAlignedFractions;

        /// <summary>
        /// Stores the intermediate images definition.
        /// </summary>
        /// <param name="subframeParams">The subframe parameters.</param>
        void IFractionating.SaveIntermediateImagesDefinition(ISubFrameParams subframeParams)
        {
            SaveIntermediateImagesDefinition(subframeParams);
        }

        /// <summary>
        /// Gets or sets the intermediate images storage location.
        /// </summary>
        /// <value>
        /// The intermediate images storage location.
        /// </value>
        /// <exception cref="NotSupportedException">
        /// </exception>
        string IFractionating.IntermediateImagesStorageLocation
        {
            // Both accessors always throw, so callers must not read or set a storage location on
            // this device.
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Does a check on the hardware whether fractions can be verified for the given acquisition settings.
        /// </summary>
        /// <param name="acqParams">The acquisition parameters.</param>
        /// <param name="varidistantFractionation">The predictive fractionation type.</param>
        /// <returns>
        /// A <see cref="SetupVerResult"/> declaring if fractions could be verified.
        /// </returns>
        SetupVerResult IFractionating.VerifyFractions(ICameraAcqParams acqParams, out IVaridistantFractionation varidistantFractionation)
        {
            // Always throws; Ceta F offers no fraction verification through this interface.
            throw new NotSupportedException();
        }

        #endregion

        #region [IPreview]

        /// <summary>
        /// Acquires the preview image.
        /// </summary>
        /// <param name="acqParams">Image acquisition parameters.</param>
        /// <returns>
        /// An instance of <see cref="RawImageResult" />.
        /// </returns>
        RawImageResult IPreview.AcquirePreviewImage(ICameraAcqParams acqParams)
        {
            // The cast throws InvalidCastException for parameters that are not ICetaFAcqParams.
            return AcquirePreviewImage((ICetaFAcqParams)acqParams);
        }

        #endregion

    }
}
