#region

using Rendario;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Imaging.Pipeline;
using Rendario.SharedObjects;
using System;
using System.Linq;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Models;
using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Extensions;
using PipelineSource = Rendario.Imaging.Pipeline.PipelineSource;

#endregion

namespace TemApp.OneOmp.Base
{
    public abstract partial class CameraDetectorBase<TIomCameraDetector, TCameraAcqParams, TCameraContext> :
        CacheableModel,
        ICameraDetector,
        ITestCameraDetector
        where TIomCameraDetector : class, IIomCameraDetector
        where TCameraAcqParams : class, ICameraAcqParams
        where TCameraContext : class, ICameraContext
    {
        /// <summary>
        ///     Event raised when the state of acquisition changes.
        /// </summary>
        private event EventHandler<EventArgs<CameraAcquisitionState>> AcquisitionStateChanged;

        /// <summary>
        ///     Event raised when insertion state changes.
        /// </summary>
        private event EventHandler<EventArgs<DetectorInsertionState>> InsertionStateChanged;

        /// <summary>
        ///     Event raised when the state of the camera has changed.
        /// </summary>
        private event EventHandler<EventArgs<CameraState>> StateChanged;

        /// <summary>
        /// Constructor for CameraDetectorBase. The disposeStack parameter is used to dispose all instances when the object
        /// instantiating this object is disposed.
        /// </summary>
        /// <param name="disposeStack">DisposeStack of the parent class holding all child instance.</param>
        /// <param name="instrument">The Instrument instance.</param>
        protected CameraDetectorBase(IDisposeStack disposeStack, IInstrument instrument, TIomCameraDetector iomCameraDetector)
            : base(disposeStack)
        {
            // Both dependencies are checked before anything else runs, so a null fails here rather
            // than inside SubscribeToEvents or a later property read.
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IomCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));

            // The log is tagged with the runtime type, so entries name the concrete camera class,
            // not this base.
            Log = new LogMessage(Constants.LogOriginator, GetType());
            // Subscription comes last because the handlers raise this object's events; the detach
            // half is pushed on the dispose stack, so handlers are removed when the stack is
            // disposed.
            SubscribeToEvents(iomCameraDetector);
        }

        /// <summary>
        /// Gets the IOM implementation's <see cref="ILogMessage"/> instance.
        /// </summary>
        protected ILogMessage Log { get; }

        /// <summary>
        /// Gets the instrument's <see cref="IInstrument"/>.
        /// </summary>
        protected IInstrument Instrument { get; }

        /// <summary>
        /// Gets the IOM implementation's <see cref="IIomCameraDetector"/>.
        /// </summary>
        protected TIomCameraDetector IomCameraDetector { get; }

        /// <summary>
        /// Gets the COM <see cref="Detector"/> camera name.
        /// </summary>
        protected virtual Detector Id => IomCameraDetector.Id;

        /// <summary>
        /// Gets the detector type.
        /// </summary>
        protected virtual DetectorType Type => DetectorType.CAMERA;

        /// <summary>
        /// Gets the camera name.
        /// </summary>
        protected virtual string Name => IomCameraDetector.Name;

        /// <summary>
        /// Gets the camera commercial name.
        /// </summary>
        protected virtual string CommercialName => IomCameraDetector.CommercialName;

        /// <summary>
        /// Gets the value indicating if the camera supports continuous acquisition.
        /// </summary>
        protected virtual bool SupportsContinuousAcquisition => this is IContinuousAcquisition;

        /// <summary>
        /// Gets the <see cref="IContinuousAcquisition"/> if supported, otherwise <code>NotSupportedException</code>.
        /// </summary>
        protected virtual IContinuousAcquisition ContinuousAcquisition =>
            !SupportsContinuousAcquisition ? throw new NotSupportedException(GetNotSupportedMessage(nameof(ContinuousAcquisition))) : this as IContinuousAcquisition;

        /// <summary>
        /// Gets the value indicating if the camera supports counting.
        /// </summary>
        protected virtual bool SupportsCounting => this is ICounting;

        /// <summary>
        /// Gets the <see cref="ICounting"/> if supported, otherwise <code>NotSupportedException</code>.
        /// </summary>
        protected virtual ICounting Counting =>
            !SupportsCounting ? throw new NotSupportedException(GetNotSupportedMessage(nameof(Counting))) : this as ICounting;

        /// <summary>
        /// Gets the value indicating if the camera supports continuous preview.
        /// </summary>
        protected virtual bool SupportsPreview => this is IPreview;

        /// <summary>
        /// Gets the <see cref="IPreview"/> if supported, otherwise <code>NotSupportedException</code>.
        /// </summary>
        protected virtual IPreview Preview =>
            !SupportsPreview ? throw new NotSupportedException(GetNotSupportedMessage(nameof(Preview))) : this as IPreview;

        /// <summary>
        /// Gets the value indicating if the camera supports fractionation.
        /// </summary>
        protected virtual bool SupportsFractionation => this is IFractionating;

        /// <summary>
        /// Gets the <see cref="IFractionating"/> if supported, otherwise <code>NotSupportedException</code>.
        /// </summary>
        protected virtual IFractionating Fractionating =>
            !SupportsFractionation ? throw new NotSupportedException(GetNotSupportedMessage(nameof(Fractionating))) : this as IFractionating;

        /// <summary>
        /// Gets the value indicating if the camera support offloading exposures to the Camera Offloader.
        /// </summary>
        protected virtual bool SupportsOffloading => this is IOffloading;

        /// <summary>
        /// Gets the <see cref="IOffloading"/> if supported, otherwise <code>NotSupportedException</code>.
        /// </summary>
        protected virtual IOffloading Offloading =>
            !SupportsOffloading ? throw new NotSupportedException(GetNotSupportedMessage(nameof(Offloading))) : this as IOffloading;

        /// <summary>
        /// Gets the camera mounting location.
        /// </summary>
        protected virtual CameraLocation Location => IomCameraDetector.Location;

        /// <summary>
        /// Gets camera properties instance.
        /// </summary>
        protected virtual ICameraProperties Properties =>
            CacheProperty(() => new CameraProperties(IomCameraDetector));

        /// <summary>
        /// Gets the camera's insertion state. Optionally used/implemented for cameras using MODE_CONTROLLER_DETECTOR supporting instrument.
        /// </summary>
        protected virtual DetectorInsertionState InsertionState => IomCameraDetector.InsertionState;

        /// <summary>
        /// Gets the time [seconds] which should be waited for after inserting or retracting the detector.
        /// Optionally used/implemented for cameras using MODE_CONTROLLER_DETECTOR supporting instrument.
        /// </summary>
        protected virtual double InsertionDelay => IomCameraDetector.InsertionDelay;

        /// <summary>
        /// Gets the camera's current camera state.
        /// </summary>
        protected virtual CameraState State => IomCameraDetector.State;

        /// <summary>
        /// Gets the current acquisition state.
        /// NOTE: there is no distinction between preview or image acquisition.
        /// </summary>
        protected virtual CameraAcquisitionState AcquisitionState => CameraAcquisitionState.NotAcquiring;

        /// <summary>
        /// Gets the value indicating if the camera supports integrated image with align. Some cameras can return currently not
        /// supported but in the future supported structures.
        /// </summary>
        protected virtual bool IsAlignIntegratedImageSupported => false;

        /// <summary>
        /// Revise the given acquisition parameters for the specific camera.
        /// </summary>
        /// <param name="acqParameters">Acquisition parameters to revise.</param>
        protected abstract void ReviseParameters(TCameraAcqParams acqParameters);

        /// <summary>
        /// Acquire an image using the given acquisition parameters.
        /// </summary>
        /// <param name="acqParams">Acquisition parameters.</param>
        /// <returns>Returns the raw image that results from the acquire operation.</returns>
        protected abstract RawImageResult AcquireImage(TCameraAcqParams acqParams);

        /// <summary>
        /// Prepare a camera context for the given acquisition mode and parameters.
        /// </summary>
        /// <param name="cameraAcquisitionMode">Requested camera acquisition mode.</param>
        /// <param name="acqParams">Acquisition parameters.</param>
        /// <returns>Returns the prepared camera context.</returns>
        protected abstract IDisposable<TCameraContext> PrepareCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode, TCameraAcqParams acqParams);

        /// <summary>
        /// Get default acquisition parameters associated with the specific camera.
        /// </summary>
        /// <returns>camera specific acquisition parameters</returns>
        protected virtual ICameraAcqParams GetDefaultAcqParams()
        {
            // The defaults are built from the device and this detector, so a subclass that adds
            // parameters overrides this to return its own type.
            return new CameraAcqParams(IomCameraDetector, this);
        }

        /// <summary>
        /// Insert the camera into the viewing area. Implemented for cameras using MODE_CONTROLLER_DETECTOR supporting instrument.
        /// </summary>
        /// <exception cref="DeviceOperationFailedException">when detector insertion failed</exception>
        protected virtual void Insert()
        {
            IomCameraDetector.Insert();
        }

        /// <summary>
        /// Retract the camera from the viewing area. Optionally used/implemented for cameras using MODE_CONTROLLER_DETECTOR
        /// supporting instrument.
        /// </summary>
        /// <exception cref="DeviceOperationFailedException">when detector retraction failed</exception>
        protected virtual void Retract()
        {
            IomCameraDetector.Retract();
        }

        /// <summary>
        /// Acquire an 'image' using the specified camera acquisition mode. An exception may be thrown if the requested mode is
        /// not supported.
        /// Note: The level of support for any of these modes is based on camera specific considerations, not based on any
        /// capabilities of OMP extensions.
        /// </summary>
        /// <param name="cameraAcquisitionMode">Requested camera acquisition mode.</param>
        /// <returns>Returns the raw image that results from the acquire operation.</returns>
        protected virtual RawImageResult AcquireImage(ICapCameraAcquisitionMode cameraAcquisitionMode, TCameraContext context)
        {
                // The detector is enabled before the task is created, so the task and context see
                // an active camera.
                IomCameraDetector.Enable();

                using (var cameraTask = CreateCameraTask(cameraAcquisitionMode))
                using (var filter = new SnapshotFilter())
                {
                    // The context must be set on the task before Start, because the task pulls its
                    // settings and output from it.
                    cameraTask.Object.Context = context;

                    // The filter is connected to the context output before Start, so no frame
                    // produced by the acquisition is missed.
                    var dataSource = PipelineSource.FromIPipelineSource(context.Output);
                    filter.Input.Connect(dataSource);
                    // Metadata is captured before the exposure, so it reflects the instrument
                    // state at the moment of acquisition.
                    var metadata = new Rendario.Common.Metadata.MetadataQuantified();
                    Instrument.MetadataConverterHelper.AddMissingParameters(metadata);

                    // NotAcquiring is raised even if Start or Wait throws, so listeners do not keep
                    // seeing Acquiring.
                    RaiseAcquisitionStateChanged(CameraAcquisitionState.Acquiring);
                    try
                    {
                        cameraTask.Object.Start();
                        // Wait blocks the calling thread until the task ends; the image is read only
                        // after this returns.
                        cameraTask.Object.Wait();
                    }
                    finally
                    {
                        RaiseAcquisitionStateChanged(CameraAcquisitionState.NotAcquiring);
                    }

                    using (var image = filter.GetImage())
                    {
                        // Metadata and dose are read while the filter is still connected, because
                        // both come from the snapshot it holds.
                        var comMetadata = filter.GetCOMMetadata(Name);
                        var dose = CalculateDose(comMetadata, image, Name);

                        // The filter is disconnected before the image is processed, so nothing
                        // else flows into it while the result is built.
                        filter.Input.Disconnect();

                        // Subclasses may change the image here, before it is cloned, so their
                        // edits end up in the returned copy.
                        ProcessImage(image, context);

                        // The clone is what outlives this method; the original image is released
                        // when its using block ends.
                        var clonedImage = image.Clone(Rendario.Imaging.RawImage.Access.ReleasableRead);

                        var rawImageResult =
                            new RawImageResult(clonedImage,
                                null,
                                comMetadata,
                                Instrument.MetadataConverterHelper,
                                metadata)
                            {Dose = dose};

                        // A DoseRate entry in the metadata replaces the dose from CalculateDose;
                        // without one, the computed value stays.
                        OverrideDoseRate(context, comMetadata, rawImageResult);
                        return rawImageResult;
                    }
                }
        }

        protected virtual void CheckAcqParametersPrerequisites(TCameraAcqParams acqParams)
        {
            // Dose fractions are turned down here; cameras that support them override this check.
            if(acqParams.Readout.IntermediateImages)
                { throw new NotSupportedException("Acquisition with dose fractions is currently only supported on the Falcon camera."); }
            // Only square binning is accepted; for example, 2x2 passes and 2x1 throws.
            if (acqParams.Readout.Binning.X != acqParams.Readout.Binning.Y)
                { throw new CameraExposureParamsException("Different x and y binnings not supported."); }
        }

        protected virtual void PrepareGenericAcquisitionSettings(TCameraAcqParams acqParams)
        {
            // This detector becomes the instrument's current camera before the shuttering mode is
            // written to it.
            Instrument.Acquisition.CurrentCamera = this;
            IomCameraDetector.ShutteringMode = acqParams.Shuttering.ShutteringMode;
        }

        protected virtual void ProcessImage(Rendario.Imaging.RawImage image, TCameraContext context) {}

        /// <summary>
        /// The base computes no dose, so Dose stays null unless a subclass or OverrideDoseRate sets
        /// it.
        /// </summary>
        protected virtual double? CalculateDose(Rendario.Common.gen.Metadata.IMetadata comMetadata, Rendario.Imaging.RawImage resultImage, string cameraName) {
            return null;
        }

        protected virtual void OverrideDoseRate(TCameraContext context, Rendario.Common.gen.Metadata.IMetadata comMetadata, RawImageResult rawImageResult) {
            // The lookup returns null when the property is absent, and then the dose is left as it
            // is.
            if (comMetadata.CustomProperties.Find("DoseRate") ==  null)
                return;

            // The value is unboxed to double, so a stored value of any other type throws here.
            var doseRate = (double) comMetadata.CustomProperties.Find("DoseRate")
                .Value;
            Log.Developer2.Information(
                "CameraDetector",
                $"DoseRate: {doseRate} e/pixel/sec");
            // Dose equals exposure time times rate; for example, 0.5 s at 10 e/pixel/sec gives 5
            // e/pixel.
            rawImageResult.Dose =
                context.ExposureTime * (double)doseRate;
        }

        protected virtual void EnableCameraDetector()
        {
            IomCameraDetector.Enable();
        }

        /// <summary>
        /// Create a camera acquisition mode based on the current camera and specified parameters.
        /// </summary>
        /// <param name="cameraAcquisitionMode">The acquisition mode to create.</param>
        /// <returns>The acquisition mode with any additional details within a <see cref="ICapCameraAcquisitionMode"/>.</returns>
        protected virtual IDisposable<ICapCameraAcquisitionMode> CreateCameraAcquisitionMode(
            CapAcquisitionMode cameraAcquisitionMode)
        {
            return IomCameraDetector.CreateCameraAcquisitionMode(cameraAcquisitionMode);
        }

        /// <summary>
        ///     Create a Camera Task for the specified acquisition mode.
        /// </summary>
        /// <param name="cameraAcquisitionMode">Requested camera acquisition mode.</param>
        /// <returns>Returns the new COM camera task.</returns>
        protected virtual IDisposable<ICameraTask> CreateCameraTask(ICapCameraAcquisitionMode cameraAcquisitionMode)
        {
            return IomCameraDetector.CreateCameraTask(cameraAcquisitionMode);
        }

        /// <summary>
        /// Create a Camera Context.
        /// </summary>
        /// <returns>Returns the new COM camera context.</returns>
        protected virtual IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode cameraAcquisitionMode)
        {
            return IomCameraDetector.CreateCameraContext(cameraAcquisitionMode);
        }

        protected virtual bool IsDoseProtectorException(Exception exception)
        {
            // Matching is on exact message text, so any change in wording or casing stops these
            // errors from being recognised.
            return exception.Message == "Acquisition could not be started due to blanked beam by proactive dose protector" ||
                exception.Message == "Acquisition aborted due to blanked beam by proactive dose protector" ||
                exception.Message == "Acquisition aborted due to blanked beam by reactive dose protector";
        }

        protected void RaiseAcquisitionStateChanged(CameraAcquisitionState value)
        {
            AcquisitionStateChanged?.Invoke(this, new EventArgs<CameraAcquisitionState>(value));
        }

        protected void RaiseInsertionStateChanged(DetectorInsertionState value)
        {
            InsertionStateChanged?.Invoke(this, new EventArgs<DetectorInsertionState>(value));
        }

        protected void RaiseStateChanged(CameraState value)
        {
            StateChanged?.Invoke(this, new EventArgs<CameraState>(value));
        }

        private void SubscribeToEvents(TIomCameraDetector iomCameraDetector)
        {
            // Associate pairs attach and detach, so the same handlers are removed on disposal as
            // were added.
            DisposeStack.Push(iomCameraDetector.Events.Associate(x =>
            {
                x.InsertionStateChanged += OnInsertionStateChanged;
                x.StateChanged += OnStateChanged;
            }, x =>
            {
                x.InsertionStateChanged -= OnInsertionStateChanged;
                x.StateChanged -= OnStateChanged;
            }));
        }

        private string GetNotSupportedMessage(string feature)
        {
            return $"{feature} is not supported for {Name}";
        }

        /// <summary>
        /// The device's state is forwarded unchanged to this object's listeners.
        /// </summary>
        private void OnStateChanged(CameraState cameraState)
        {
            RaiseStateChanged(cameraState);
        }

        private void OnInsertionStateChanged(DetectorInsertionState detectorInsertionState)
        {
            RaiseInsertionStateChanged(detectorInsertionState);
        }

        #region ICameraDetector Members

        /// <summary>
        /// Event raised when the state of acquisition changes.
        /// </summary>
        event EventHandler<EventArgs<CameraAcquisitionState>> ICameraDetector.AcquisitionStateChanged
        {
            add => AcquisitionStateChanged += value;
            remove => AcquisitionStateChanged -= value;
        }

        /// <summary>
        /// Event raised when the insertion state changes.
        /// </summary>
        event EventHandler<EventArgs<DetectorInsertionState>> ICameraDetector.InsertionStateChanged
        {
            add => InsertionStateChanged += value;
            remove => InsertionStateChanged -= value;
        }

        /// <summary>
        /// Event raised when the state of the camera has changed.
        /// </summary>
        event EventHandler<EventArgs<CameraState>> ICameraDetector.StateChanged
        {
            add => StateChanged += value;
            remove => StateChanged -= value;
        }

        Detector IDetector.Id => Id;

        DetectorType IDetector.Type => Type;

        string IDetector.Name => Name;

        string IDetector.CommercialName => CommercialName;

        bool ICameraDetector.SupportsContinuousAcquisition => SupportsContinuousAcquisition;

        IContinuousAcquisition ICameraDetector.ContinuousAcquisition => ContinuousAcquisition;

        bool ICameraDetector.SupportsCounting => SupportsCounting;

        ICounting ICameraDetector.Counting => Counting;

        bool ICameraDetector.SupportsPreview => SupportsPreview;

        IPreview ICameraDetector.Preview => Preview;

        bool ICameraDetector.SupportsFractionation => SupportsFractionation;

        IFractionating ICameraDetector.Fractionating => Fractionating;

        bool ICameraDetector.SupportsOffloading => SupportsOffloading;

        IOffloading ICameraDetector.Offloading => Offloading;

        CameraLocation ICameraDetector.Location => Location;

        ICameraProperties ICameraDetector.Properties => Properties;

        DetectorInsertionState ICameraDetector.InsertionState => InsertionState;

        double ICameraDetector.InsertionDelay => InsertionDelay;

        CameraState ICameraDetector.State => State;

        CameraAcquisitionState ICameraDetector.AcquisitionState => AcquisitionState;

        bool ICameraDetector.IsAlignIntegratedImageSupported => IsAlignIntegratedImageSupported;

        ICameraAcqParams ICameraDetector.GetDefaultAcqParams()
        {
            return GetDefaultAcqParams();
        }

        SetupVerResult ICameraDetector.VerifySetup(ICameraAcqParams acqParams)
        {
            // The cast throws InvalidCastException if the caller passes parameters of another
            // camera's type.
            return VerifySetup((TCameraAcqParams)acqParams);
        }

        void ICameraDetector.Insert()
        {
            Insert();
        }

        void ICameraDetector.Retract()
        {
            Retract();
        }

        void ICameraDetector.ReviseParameters(ICameraAcqParams acqParameters)
        {
            // Interface calls are cast to the camera's own parameter type; a mismatched object
            // throws InvalidCastException before ReviseParameters runs.
            ReviseParameters((TCameraAcqParams)acqParameters);
        }

        RawImageResult ICameraDetector.AcquireImage(ICameraAcqParams acqParams)
        {
            return AcquireImage((TCameraAcqParams)acqParams);
        }

        IIomCameraDetector ITestCameraDetector.IomCameraDetector => IomCameraDetector;
        #endregion
    }
}
