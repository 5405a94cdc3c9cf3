/*
 * Drives a Falcon-family counting camera on top of the shared camera detector base. It revises
 * acquisition parameters, builds a Falcon EC context, acquires full or preview images and arranges
 * for dose fractions to be offloaded. Every acquisition path creates a capture acquisition mode
 * and then a context through PrepareCameraContext, which lets the Revisor adjust both and throws
 * if the context cannot honour counting or alignment. Fraction saving goes either to the camera
 * offload service (when DMP storage parameters are given) or to a storage server client.
 * Capability answers depend on the camera type from the injected provider, the TEM server version
 * and application settings.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Common.gen.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.Pipeline;
using StorageServerWrapper.Shared;
using StorageServerWrapper.Shared.Utilities;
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
using Omp.Shared.DMP;

namespace TemApp.OneOmp.Generic.Falcon
{
    /// <summary>
    /// Explicit interface members near the end forward to the protected virtual members, so a
    /// subclass changes behaviour by overriding those.
    /// </summary>
    public class FalconECCameraDetector : CameraDetectorBase<IIomFalconECCameraDetector,IFalconECAcqParams,IFalconECContext>,IFalconECCameraDetector
    {
        #region Properties

        /// <summary>
        /// Queried on every read of CameraType; this class does not store the detected type itself.
        /// </summary>
        private ICameraTypeProvider<FalconEcCameraDetectorType> CameraTypeProvider { get; }
        /// <summary>
        /// The client is constructed with this detector's Name and used only by the storage-server
        /// offload route in ScheduleOffloadJobViaASS.
        /// </summary>
        private StorageServerClientMultiCamera StorageServerClient
            => CacheProperty(() => new StorageServerClientMultiCamera(new StorageServerFactoryMultiCamera(), Name));
        /// <summary>
        /// Shared by the DMP offload route, post-acquisition fraction file registration and EER
        /// gain reference registration.
        /// </summary>
        private CameraOffloadServiceWrapper CameraOffloadServiceWrapper
            => CacheProperty(() => new CameraOffloadServiceWrapper());
        #endregion
        #region IFractionating

        /// <summary>
        /// Every revision path here goes through this object, so overriding it changes how
        /// parameters and contexts are reconciled everywhere.
        /// </summary>
        protected virtual IRevisor<IFalconECAcqParams, IFalconECContext> Revisor { get; } = new FalconECRevisor();
        protected virtual bool SupportsEquidistantFractionation => false;
        protected virtual bool SupportsVaridistantFractionation => true;
        /// <summary>
        /// Both conditions are required: for example, a Falcon4 on a server older than TEM73
        /// reports no EER support.
        /// </summary>
        public virtual bool SupportsEerFractionation => Instrument.Configuration.TemServerVersion >= Constants.TEM73 &&
                                                        CameraType == FalconEcCameraDetectorType.Falcon4;
        protected virtual int MaximumNumberOfDoseFractions => IomCameraDetector.MaximumNumberOfDoseFractions;
        /// <summary>
        /// Because this throws, IFractionating.FrameTime throws NotSupportedException unless a
        /// subclass overrides it.
        /// </summary>
        protected virtual double FrameTime => throw new NotSupportedException();
        /// <summary>
        /// Falcon4 gets a multiplier of 1; every other camera type uses the shared Falcon EC
        /// constant.
        /// </summary>
        protected virtual int MultiplierForAlignedFractions => CameraType == FalconEcCameraDetectorType.Falcon4
            ? 1 : Constants.FalconECMultiplierForAlignedFractions;
        
        /// <summary>
        /// Both accessors throw, and IFractionating.IntermediateImagesStorageLocation forwards
        /// here, so reads and writes fail unless a subclass overrides this.
        /// </summary>
        protected virtual string IntermediateImagesStorageLocation { get => throw new NotSupportedException();  set => throw new NotSupportedException(); }
        #endregion

        #region ICounting

        /// <summary>
        /// Any non-Falcon4 camera supports linear mode; a Falcon4 does so only from TEM73 on. When
        /// this is false, PrepareCameraContext forces ElectronCounting to true.
        /// </summary>
        protected virtual bool IsLinearModeSupported => Instrument.Configuration.TemServerVersion >= Constants.TEM73 ||
                                                        CameraType != FalconEcCameraDetectorType.Falcon4;

        /// <summary>
        /// Any one of three conditions is enough: server at least TEM74, a non-Falcon4 camera, or
        /// the EnableAlignOptionFalcon4 setting parsing as true. A missing or unparsable setting
        /// counts as false, so an older Falcon4 then has no alignment.
        /// </summary>
        protected override bool IsAlignIntegratedImageSupported =>
            Instrument.Configuration.TemServerVersion >= Constants.TEM74 ||
            CameraType != FalconEcCameraDetectorType.Falcon4 ||
            bool.TryParse(ConfigurationManager.AppSettings["EnableAlignOptionFalcon4"], out bool result) && result;

        /// <summary>
        /// Non-Falcon4 cameras always use the Falcon3 constant. A Falcon4 uses the
        /// DoseRateMeterCoefficientFalcon4 setting when it parses as a double under the current
        /// culture, otherwise the Falcon4 constant.
        /// </summary>
        protected virtual double DoseRateMeterCoefficient => (CameraType != FalconEcCameraDetectorType.Falcon4)
            ? Constants.Falcon3DoseRateMeterCoefficient
            : double.TryParse(ConfigurationManager.AppSettings["DoseRateMeterCoefficientFalcon4"], out double result)
                ? result
                : Constants.Falcon4DoseRateMeterCoefficient;
        #endregion
        #region IFalconEC

        protected virtual double OptimalECDoseRate => Constants.FalconECOptimalECDoseRate;
        
        /// <summary>
        /// Recomputed on each read by asking the provider about the IOM detector, so several reads
        /// in one method each call the provider.
        /// </summary>
        protected virtual FalconEcCameraDetectorType CameraType =>
            CameraTypeProvider.Get<IIomFalconECCameraDetector>(IomCameraDetector);

        #region IFalconECCameraDetector

        double IFalconECCameraDetector.OptimalECDoseRate => OptimalECDoseRate;
        /// <summary>
        /// Calls the provider directly rather than the virtual CameraType property, so a subclass
        /// override of CameraType does not change what this interface member reports.
        /// </summary>
        FalconEcCameraDetectorType IFalconECCameraDetector.CameraType => CameraTypeProvider.Get<IIomFalconECCameraDetector>(IomCameraDetector);
        int IFalconECCameraDetector.ReviseContextAndGetNumberOfFrames(IFalconECAcqParams acqParams) =>
            ReviseContextAndGetNumberOfFrames(acqParams);
        #endregion
        #endregion

        /// <summary>
        /// The provider is stored for CameraType; the remaining dependencies go to the base class.
        /// </summary>
        public FalconECCameraDetector(IDisposeStack disposeStack, IInstrument instrument,
            IIomFalconECCameraDetector iomCameraDetector,
            ICameraTypeProvider<FalconEcCameraDetectorType> cameraTypeProvider)
            : base(disposeStack, instrument, iomCameraDetector) =>
            CameraTypeProvider = cameraTypeProvider;


        /// <summary>
        /// Defaults start with a stored super-resolution factor of 1.
        /// </summary>
        protected override ICameraAcqParams GetDefaultAcqParams() =>
            new FalconECAcqParams(IomCameraDetector, this) {StoredSuperResolutionFactor = 1};

        /// <summary>
        /// Revises against a throwaway context built from the non-preview acquisition mode; both
        /// the mode and the context are disposed when the lambda exits. Failures surface through
        /// COMUtils.Try with CameraDetectorException and the fixed message.
        /// </summary>
        protected override void ReviseParameters(IFalconECAcqParams acqParameters) =>
            COMUtils.Try(() =>
            {
                using IDisposable<ICapCameraAcquisitionMode> cameraAcquisitionMode =
                    CreateCameraAcquisitionMode(acqParameters.GetCapAcquisitionMode(false));
                using IDisposable<IFalconECContext> context =
                    IomCameraDetector.CreateFalconECContext(cameraAcquisitionMode.Object);

                Revisor.ReviseParameters(acqParameters, context.Object);
                // Runs after the Revisor, so for a Falcon4 counting is switched on even if the
                // revision turned it off.
                if (CameraType == FalconEcCameraDetectorType.Falcon4)
                {
                    acqParameters.ElectronCounting = true;
                }

                // Also runs after the Revisor, so alignment stays on only if it was requested and
                // the installation supports it.
                acqParameters.AlignIntegratedImage =
                    IsAlignIntegratedImageSupported && acqParameters.AlignIntegratedImage;
            }, typeof(CameraDetectorException), e => "Error while revising parameters.");

        /// <summary>
        /// Always uses the DoseFractionRecording mode, whatever mode the parameters ask for.
        /// PrepareCameraContext already revises once, and the Revisor is then applied again to the
        /// same context before the frame count is read. Counting or alignment exceptions from
        /// PrepareCameraContext propagate out of the lambda.
        /// </summary>
        protected virtual int ReviseContextAndGetNumberOfFrames(IFalconECAcqParams acqParams) =>
            COMUtils.Try(() =>
            {
                if (CameraType == FalconEcCameraDetectorType.Falcon4)
                {
                    acqParams.ElectronCounting = true;
                }

                acqParams.AlignIntegratedImage =
                    IsAlignIntegratedImageSupported && acqParams.AlignIntegratedImage;
                using IDisposable<ICapCameraAcquisitionMode> cameraAcquisitionMode =
                    CreateCameraAcquisitionMode(CapAcquisitionMode.DoseFractionRecording);
                using IDisposable<IFalconECContext> context =
                    PrepareCameraContext(cameraAcquisitionMode.Object, acqParams);
                Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, context.Object);

                return context.Object.NumberOfFrames;
            });

        /// <summary>
        /// Order matters: generic settings, mode, context, optional pre-acquisition offload
        /// scheduling, acquisition, optional post-acquisition fraction registration, then gain
        /// reference registration.
        /// </summary>
        protected override RawImageResult AcquireImage(IFalconECAcqParams acqParams) =>
            COMUtils.Try(() =>
            {
                PrepareGenericAcquisitionSettings(acqParams);
                // Wrapped as a shared disposable because RegisterFractionsFileAsync is called on
                // this wrapper after the acquisition completes.
                using var cameraAcquisitionMode =
                    CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(false)).ToSharedDisposable();
                using IDisposable<IFalconECContext> context = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams);
                Task intermediateImagesTask = null;
                // Modes without dose fraction recording have their offload job scheduled before
                // acquiring. On the storage-server route ScheduleFractionsSavingAsync returns
                // null, so no task exists afterwards.
                if (acqParams.Readout.IntermediateImages &&
                    !cameraAcquisitionMode.Object.SupportsDoseFractionRecording)
                {
                    intermediateImagesTask = ScheduleFractionsSavingAsync(acqParams, context.Object);
                }
                RawImageResult result = AcquireImage(cameraAcquisitionMode.Object, context.Object);
                // Modes that record dose fractions register the recorded fractions file only once
                // the acquisition has produced its recording label output.
                if (acqParams.Readout.IntermediateImages &&
                    cameraAcquisitionMode.Object.SupportsDoseFractionRecording)
                {
                    intermediateImagesTask = cameraAcquisitionMode.RegisterFractionsFileAsync(CameraOffloadServiceWrapper, 
                        acqParams.FractionStorageParameters, Name, context.Object.RecordingLabel);
                }

                // Gain reference registration needs all three: an offload or registration task,
                // StoreGainReferenceImage set, and EER fractionation. Example: a storage-server
                // offload gives a null task, so nothing is registered.
                if (intermediateImagesTask != null && 
                    acqParams.FractionStorageParameters.StoreGainReferenceImage &&
                    acqParams.FractionationType is IEerFractionation)
                {
                    RegisterGainReferenceFileAsync(acqParams, context.Object, intermediateImagesTask, result.RawMetadata);
                }

                return result;
            }, typeof(AcquisitionException), e =>
            {
                // Dose protector trips are logged for developers and shown with an instruction to
                // adjust optics instead of the raw message.
                if (IsDoseProtectorException(e))
                {
                    Log.Developer2.Error($"{nameof(AcquireImage)}", $"{e.Message}");
                    return "Dose protector activated. Please adjust optics settings.";
                }

                // Other failures pass their own message through, falling back to a generic text
                // only when the message is null or empty.
                return string.IsNullOrEmpty(e.Message) ? "Error while acquiring CCD image." : e.Message;
            });
        /// <summary>
        /// The caller owns and must dispose the returned context. Parameters are changed in place
        /// before revision, so callers see the forced counting and cleared alignment values.
        /// </summary>
        protected override IDisposable<IFalconECContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, 
            IFalconECAcqParams acqParams)
        {
            if (!IsLinearModeSupported)
            {
                acqParams.ElectronCounting = true;
            }

            acqParams.AlignIntegratedImage =
                IsAlignIntegratedImageSupported && acqParams.AlignIntegratedImage;
            IDisposable<IFalconECContext> context = IomCameraDetector.CreateFalconECContext(cameraAcquisitionMode);
            Revisor.SetParametersAndReviseContextForSingleAcquisition(acqParams, context.Object);

            // Checked after revision: if counting was requested but the revised context has it
            // off, acquisition is refused instead of running in linear mode.
            if (acqParams.ElectronCounting && !context.Object.ElectronCounting)
            {
                throw new AcquisitionException("Counting is not available");
            }

            // Same rule for alignment, with the specific alignment exception type so callers can
            // tell the two failures apart.
            if (acqParams.AlignIntegratedImage && !context.Object.AlignIntegratedImage)
            {
                throw new AcquisitionImageAlignmentException("Image alignment is not available");
            }

            return context;
        }

        /// <summary>
        /// Dose comes from the Falcon-specific helper, using the metadata, the image and the camera
        /// name.
        /// </summary>
        protected override double? CalculateDose(IMetadata comMetadata, RawImage resultImage, string cameraName) =>
            Dose.CalculateForFalcon(comMetadata, resultImage, cameraName);

        /// <summary>
        /// Left empty, so the dose rate from the metadata is not replaced for these cameras.
        /// </summary>
        protected override void OverrideDoseRate(IFalconECContext context, IMetadata comMetadata,
            RawImageResult rawImageResult)
        {
            // we do not know how to get real value of dose in Falcon/ECs
        }
        /// <summary>
        /// Reached through IFractionating.SaveIntermediateImagesDefinition, which therefore throws
        /// unless a subclass overrides this.
        /// </summary>
        protected virtual void SaveIntermediateImagesDefinition(ISubFrameParams subframeParams) =>
            throw new NotSupportedException();

        /// <summary>
        /// Compares fractionation before and after revision on a throwaway context. Generic
        /// settings are applied after the context is created and before the revision.
        /// </summary>
        protected virtual (SetupVerResult, IVaridistantFractionation) VerifyFractions(ICameraAcqParams acqParams)
        {
            return COMUtils.Try(() =>
            {
                var falconEcAcqParams = (IFalconECAcqParams)acqParams;
                if (CameraType == FalconEcCameraDetectorType.Falcon4)
                {
                    falconEcAcqParams.ElectronCounting = true;
                }

                using var cameraAcquisitionMode =
                    CreateCameraAcquisitionMode(falconEcAcqParams.GetCapAcquisitionMode(false));
                using var context = IomCameraDetector.CreateFalconECContext(cameraAcquisitionMode.Object);
                PrepareGenericAcquisitionSettings(falconEcAcqParams);
                IVaridistantFractionation originalFractionationSettings = null;
                // A clone is kept because the Revisor changes the context's fractionation in
                // place; without it the comparison would see the same revised values twice.
                if (context.Object.Fractionation is IVaridistantFractionation varidistantFractionation)
                {
                    originalFractionationSettings = varidistantFractionation.Clone();
                }
                Revisor.SetParametersAndReviseContextForSingleAcquisition(falconEcAcqParams, context.Object);
                // A context whose initial fractionation is not varidistant reports Unchanged with
                // no fractionation.
                if (originalFractionationSettings == null)
                {
                    return (SetupVerResult.Unchanged, (IVaridistantFractionation) null);
                }
                // Assumes the revised fractionation is still varidistant; any other type makes
                // this cast throw inside COMUtils.Try.
                var revisedFractionationSettings = (IVaridistantFractionation)context.Object.Fractionation;
                return (VerifyFractions(originalFractionationSettings, revisedFractionationSettings), revisedFractionationSettings);
            }, typeof(AcquisitionException), e => "Error while revising.");
        }
        

        /// <summary>
        /// Same setup as AcquireImage, but the acquisition mode is requested with the preview flag
        /// set and no offload is scheduled.
        /// </summary>
        protected virtual RawImageResult AcquirePreviewImage(IFalconECAcqParams acqParams) =>
            COMUtils.Try(() =>
            {
                PrepareGenericAcquisitionSettings(acqParams);
                using IDisposable<ICapCameraAcquisitionMode> cameraAcquisitionMode =
                    CreateCameraAcquisitionMode(acqParams.GetCapAcquisitionMode(true));
                using IDisposable<IFalconECContext> context = PrepareCameraContext(cameraAcquisitionMode.Object, acqParams);
                return AcquirePreviewImage(cameraAcquisitionMode.Object, context.Object);
            }, typeof(AcquisitionException), e =>
            {
                if (IsDoseProtectorException(e))
                {
                    Log.Developer2.Error($"{nameof(AcquirePreviewImage)}", $"{e.Message}");
                    return "Dose protector activated. Please adjust optics settings.";
                }

                // Unlike AcquireImage, non-dose-protector failures always get this fixed message,
                // not the exception's own text.
                return "Error while acquiring Preview set.";
            });
        /// <summary>
        /// The snapshot filter has to be connected to the context output before the task starts, or
        /// the preview frame would be missed. The state goes back to Idle once the preview
        /// arrives, or when starting or waiting throws.
        /// </summary>
        protected virtual RawImageResult AcquirePreviewImage(ICapCameraAcquisitionMode cameraAcquisitionMode, IFalconECContext context)
        {
            // The task is created before the snapshot buffer and preview context, which are
            // disposed at method exit, while the task object stays referenced by the returned
            // result.
            var acquisitionAndPreviewTask = IomCameraDetector.CreateAcquisitionAndPreviewTask(cameraAcquisitionMode);
            using var imageBuffer = new SnapshotFilter();
            using IDisposable<ICameraPreviewContext> previewContext =
                IomCameraDetector.CreatePreviewContext(cameraAcquisitionMode);
            acquisitionAndPreviewTask.Object.Context = context;
            acquisitionAndPreviewTask.Object.PreviewContext = previewContext;

            var imageSource = PipelineSource.FromIPipelineSource(context.Output);
            imageBuffer.Input.Connect(imageSource);

            RaiseAcquisitionStateChanged(CameraAcquisitionState.Acquiring);
            try
            {
                acquisitionAndPreviewTask.Object.Start();
                acquisitionAndPreviewTask.Object.WaitForPreview();
            }
            finally
            {
                RaiseAcquisitionStateChanged(CameraAcquisitionState.Idle);
            }

            // The preview and its metadata are read only after WaitForPreview has returned.
            using var preview = imageBuffer.GetImage();
            var comMetadata = imageBuffer.GetCOMMetadata(Name);
            var dose = Rendario.Applications.Common.Omp.Interface.HelperClasses.Dose.CalculateForFalcon(comMetadata, preview, Name);
            imageBuffer.Input.Disconnect();

            // The preview is disposed at method exit, so a recoded copy is what goes into the
            // result.
            RawImage copy = new Rendario.Applications.Common.Types.RawImageUtilities().RecodeImage(preview);
            // The preview set receives the task and the fraction count, which is 0 when the
            // context has no fractionation.
            var rawImageResult = new RawImageResult(copy,
                new PreviewRawImageSet(acquisitionAndPreviewTask, context.Fractionation?.NumberOfFractions ?? 0),
                comMetadata, Instrument.MetadataConverterHelper, null)
            {
                Dose = dose
            };

            // The task's context is cleared only after the result is built; the context itself
            // belongs to the caller.
            acquisitionAndPreviewTask.Object.Context = null;
            return rawImageResult;
        }

        /// <summary>
        /// Any difference reported by Equals yields a Warning. For example, a revision that changes
        /// one fraction boundary gives Warning; identical settings give Unchanged.
        /// </summary>
        protected virtual SetupVerResult VerifyFractions(IVaridistantFractionation originalFractionationSettings,
            IVaridistantFractionation revisedFractionationSettings)
        {
            if (!originalFractionationSettings.Equals(revisedFractionationSettings))
            {
                return SetupVerResult.Warning;
            }

            return SetupVerResult.Unchanged;
        }

        /// <summary>
        /// The retry timeout is the configured connection timeout in seconds. Only the DMP route
        /// returns a task; the storage-server route runs synchronously and returns null.
        /// </summary>
        protected virtual Task ScheduleFractionsSavingAsync(IFalconECAcqParams acqParams, IFalconECContext context)
        {
            var retryTimeout =
                TimeSpan.FromSeconds(Instrument.OmpConfiguration.FalconStorageServerConnectionTimeout);

            if (acqParams.FractionStorageParameters is IDMPImageStorageParameters
                dmpImageStorageParameters)
            {
                // The same parameter object is passed both as acquisition parameters and as
                // fractionating parameters.
                return ScheduleOffloadJobViaCOS(acqParams, retryTimeout, context,
                    acqParams, dmpImageStorageParameters);
            }
            ScheduleOffloadJobViaASS(acqParams, retryTimeout, context);

            return null;
        }

        /// <summary>
        /// Returns null when the offload service has no EER gain reference file for this camera and
        /// metadata. Otherwise the fractions task is cast to Task&lt;CameraOffloadJobModel&gt; and
        /// passed on for the registration.
        /// </summary>
        protected virtual Task RegisterGainReferenceFileAsync(IFalconECAcqParams acqParams, IFalconECContext context,
            Task fractionsOffloadTask, IMetadata metadata)
        {
            var (isEerGainReferenceFileProvided, gainReferenceFile) = CameraOffloadServiceWrapper.IsEerGainReferenceFileProvided(
                acqParams.CameraDetector.Name, metadata);

            if (!isEerGainReferenceFileProvided)
            {
                return null;
            }
            return CameraOffloadServiceWrapper.RegisterEerGainReferenceFile(
                (IDMPImageStorageParameters)acqParams.FractionStorageParameters,
                acqParams.CameraDetector.Name,
                context.RecordingLabel,
                (Task<CameraOffloadJobModel>)fractionsOffloadTask,
                gainReferenceFile);
        }

        /// <summary>
        /// Steps run in order: connect within the timeout, check that offload storage has enough
        /// free space for these parameters, then schedule the job under the context's recording
        /// label.
        /// </summary>
        private void ScheduleOffloadJobViaASS(IFalconECAcqParams acqParams, TimeSpan retryTimeout,
            IFalconECContext context) =>
            StorageServerClient.ConnectToStorageServer(retryTimeout)
                .CheckOffloadStorageFreeSpace(acqParams)
                .ScheduleOffloadJob(context.RecordingLabel, acqParams);


        /// <summary>
        /// The file name is derived from the recording label. Any earlier failed job for the same
        /// acquisition run id raises an exception before a new job is scheduled.
        /// </summary>
        private Task ScheduleOffloadJobViaCOS(IFalconECAcqParams acqParams, TimeSpan retryTimeout,
            IFalconECContext context,
            IFractionatingParams fractionatingParams,
            IDMPImageStorageParameters dmpImageStorageParameters)
        {
            string recordingLabel = context.RecordingLabel;
            string fileName = fractionatingParams.GetOffloadJobFileName(recordingLabel);
            CameraOffloadServiceWrapper.ThrowWhenPreviousOffloadJobFailed(dmpImageStorageParameters.AcquisitionRunId);
    
            // The needed-space estimate uses factor 2, and the EER flag tells the service which
            // fractionation type the file holds.
            return CameraOffloadServiceWrapper.ScheduleTFSOffloadJob(dmpImageStorageParameters,
                acqParams.CameraDetector.Name, recordingLabel,
                FractionatingUtil.NeededStorageSpace(acqParams, 2), fileName,
                fractionatingParams.FractionationType is IEerFractionation, retryTimeout);
        }

        #region IFractionating

        bool IFractionating.SupportsEquidistantFractionation => SupportsEquidistantFractionation;
        bool IFractionating.SupportsVaridistantFractionation => SupportsVaridistantFractionation;
        bool IFractionating.SupportsEerFractionation => SupportsEerFractionation;
        int IFractionating.MaximumNumberOfDoseFractions => MaximumNumberOfDoseFractions;
        double IFractionating.FrameTime => FrameTime;
        int IFractionating.MultiplierForAlignedFractions => MultiplierForAlignedFractions;
        void IFractionating.SaveIntermediateImagesDefinition(ISubFrameParams subframeParams) => SaveIntermediateImagesDefinition(subframeParams);
        string IFractionating.IntermediateImagesStorageLocation { get => IntermediateImagesStorageLocation; set => IntermediateImagesStorageLocation = value; }

        /// <summary>
        /// Splits the tuple from the protected overload into the interface's return value and out
        /// parameter.
        /// </summary>
        SetupVerResult IFractionating.VerifyFractions(ICameraAcqParams acqParams, out IVaridistantFractionation varidistantFractionation)
        {
            (SetupVerResult, IVaridistantFractionation) verifyFractionResult = VerifyFractions(acqParams);
            varidistantFractionation = verifyFractionResult.Item2;
            return verifyFractionResult.Item1;
        }
        #endregion

        #region ICounting

        bool ICounting.IsLinearModeSupported => IsLinearModeSupported;
        double ICounting.DoseRateMeterCoefficient => DoseRateMeterCoefficient;
        #endregion

        #region IPreview
        /// <summary>
        /// The direct cast throws InvalidCastException for parameters that do not implement
        /// IFalconECAcqParams.
        /// </summary>
        RawImageResult IPreview.AcquirePreviewImage(ICameraAcqParams acqParams) =>
            AcquirePreviewImage((IFalconECAcqParams)acqParams);
        #endregion
    }
}
