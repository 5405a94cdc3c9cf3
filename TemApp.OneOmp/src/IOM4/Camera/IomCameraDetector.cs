/*
 * Puts an IOM server camera, its acquisition contexts and its tasks behind the platform camera
 * interfaces. IomCameraDetector exposes every camera property and operation as a protected virtual
 * member, and its explicit IIomCameraDetector implementation only forwards to those members, so a
 * derived detector changes the interface behaviour by overriding them. A caller gets an
 * acquisition mode, then a context from CreateCameraContext to hold the settings, then a task from
 * CreateCameraTask. Setting the task's Context hands that IomCameraContext's server context to the
 * server task, which Start then runs. The server's insertion-state events are converted and
 * reposted on the event dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Models;
using IomAcquisitionCameraRCW;
using ImageFileFormat = Rendario.Applications.Common.Types.ImageFileFormat;
using IFractionationType = Rendario.Applications.Common.Omp.Interface.IFractionationType;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Extensions;
using ICameraContext = Rendario.Applications.Common.Omp.Interface.Interface.ICameraContext;
using ICameraTask = Rendario.Applications.Common.Omp.Interface.ICameraTask;
using ICameraExposureSettings = Rendario.Applications.Common.Omp.Interface.Interface.ICameraExposureSettings;
using ServerTaskState = Rendario.Applications.Common.Omp.Interface.Interface.ServerTaskState;
using CameraAcquisitionMode = Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode;

namespace TemApp.OneOmp.IOM4.Camera
{
    /// <summary>
    /// A camera of the IOM server.
    /// </summary>
    public class IomCameraDetector : IomCameraDetector<ICameraDetector2>
    {
        /// <summary>
        /// Fixes the server camera interface to ICameraDetector2 for cameras that need nothing
        /// beyond the generic behaviour.
        /// </summary>
        public IomCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, ICameraDetector2 iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }
    }

    /// <summary>
    /// A camera of the IOM server: its properties, insertion, and the contexts and tasks of its acquisitions. All calls
    /// to the server go through the COM dispatcher; state changes are raised on the event dispatcher.
    /// </summary>
    public class IomCameraDetector<TIOMCameraDetector> : CacheableModel, IIomCameraDetector, IIomCameraDetectorEvents
        where TIOMCameraDetector : class, ICameraDetector2
    {
        /// <summary>
        /// Raised from OnInsertionStateChanged on the event dispatcher. Subscribers reach both
        /// events through the explicit IIomCameraDetectorEvents accessors at the end of the class.
        /// </summary>
        private event Action<DetectorInsertionState> InsertionStateChanged;
        private event Action<CameraState> StateChanged;

        protected ILogMessage Log { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected IInstrument Instrument { get; }
        protected TIOMCameraDetector IOMCameraDetector { get; }

        public IomCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, TIOMCameraDetector iomCameraDetector)
            : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IOMCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));
            // GetType() is used so that a derived detector logs under its own type, not under this
            // base class.
            Log = new LogMessage(Constants.LogOriginator, GetType());
            // The server camera is cast to its COM event interface to subscribe. The association
            // is pushed onto the dispose stack, so the handler is detached when the detector is
            // disposed.
            DisposeStack.Push(((ICameraDetectorEvents_Event)iomCameraDetector).Associate(
                e => e.InsertionStateChanged += OnInsertionStateChanged,
                e => e.InsertionStateChanged -= OnInsertionStateChanged));
        }

        /// <summary>The camera-capabilities path (acquisition modes made by the server) is off for the plain IOM camera.</summary>
        protected virtual bool SupportsCapabilities => false;

        /// <summary>Without capabilities a dose-fraction recording is a single acquisition whose context carries the fractionation.</summary>
        protected virtual CapAcquisitionMode[] CapAcquisitionModes => new[] { CapAcquisitionMode.SingleAcquisition, CapAcquisitionMode.ContinuousAcquisition, CapAcquisitionMode.DoseFractionRecording };

        /// <summary>
        /// Id and Location are both converted from the server's Location value, so they always
        /// describe the same position.
        /// </summary>
        protected virtual Detector Id => IOMCameraDetector.Location.ToOmpDetector();
        protected virtual string Name => IOMCameraDetector.Name;
        protected virtual string CommercialName => IOMCameraDetector.CommercialName;
        protected virtual CameraLocation Location => IOMCameraDetector.Location.ToOmpCameraLocation();
        /// <summary>
        /// InsertionState is read through the COM dispatcher and then converted to the platform
        /// enumeration.
        /// </summary>
        protected virtual DetectorInsertionState InsertionState => Invoke(() => IOMCameraDetector.InsertionState).ToOmpDetectorInsertionState();
        protected virtual double InsertionDelay => IOMCameraDetector.InsertionDelay;
        /// <summary>
        /// Enabled maps to Ready and anything else to Unknown; no other camera state is produced
        /// here.
        /// </summary>
        protected virtual CameraState State => IOMCameraDetector.IsEnabled ? CameraState.Ready : CameraState.Unknown;
        protected virtual bool Insertable => IOMCameraDetector.Insertable;
        protected virtual bool DoseSensitive => IOMCameraDetector.DoseSensitive;
        /// <summary>
        /// PixelSize and SupportedCorrectionModes go through CacheProperty from CacheableModel. The
        /// other properties query the server on every read.
        /// </summary>
        protected virtual IVector PixelSize => CacheProperty(() => (IVector)IOMCameraDetector.PixelSize.ToVector(false));
        protected virtual CorrectionMode[] SupportedCorrectionModes => CacheProperty(() => IOMCameraDetector.SupportedCorrectionModes.Select(x => x.ToOmpCorrectionMode()).ToArray());
        /// <summary>
        /// These fixed lists are not read from the server; a derived detector overrides them to
        /// report what its camera really supports.
        /// </summary>
        protected virtual CameraReadoutArea[] SupportedReadoutAreas => new[] { CameraReadoutArea.FullSensor, CameraReadoutArea.QuarterSensor, CameraReadoutArea.EighthSensor };
        protected virtual BinningMode[] SupportedBinningModes => new[] { BinningMode.Normal };
        /// <summary>
        /// The area starts at the origin and spans the whole sensor: a 4096 by 4096 sensor gives
        /// Rectangle(0, 0, 4096, 4096).
        /// </summary>
        protected virtual Rectangle MaximumReadOutArea => new Rectangle(0, 0, IOMCameraDetector.SensorSize.width, IOMCameraDetector.SensorSize.height);
        protected virtual ShutteringMode[] AvailableShutteringModes => IOMCameraDetector.AvailableShutters.Select(x => x.ToOmpShutteringMode()).ToArray();
        protected virtual bool SupportsPreExposure => false;
        protected virtual CameraAcquisitionMode[] SupportedAcquisitionModes => new[] { CameraAcquisitionMode.SnapShot, CameraAcquisitionMode.Continuous };
        protected virtual IEnumerable<ImageFileFormat> SupportedFileFormats => Enumerable.Empty<ImageFileFormat>();
        protected virtual IEnumerable<int> SupportedSuperResolutionFactors => new[] { 1 };

        /// <summary>
        /// The getter and setter both use the COM dispatcher and convert between the server's
        /// shutter enumeration and ShutteringMode.
        /// </summary>
        protected virtual ShutteringMode ShutteringMode
        {
            get => Invoke(() => IOMCameraDetector.Shutter).ToOmpShutteringMode();
            set => Invoke(() => IOMCameraDetector.Shutter = value.ToIomCameraShutter());
        }

        protected virtual void Enable() => Invoke(() => IOMCameraDetector.Enable());
        protected virtual void Insert() => Invoke(() => IOMCameraDetector.Insert());
        protected virtual void Retract() => Invoke(() => IOMCameraDetector.Retract());

        /// <summary>
        /// A mode outside CapAcquisitionModes throws NotSupportedException. Every accepted mode
        /// returns the same no-capabilities mode object, so the argument only decides whether the
        /// call throws.
        /// </summary>
        protected virtual IDisposable<ICapCameraAcquisitionMode> CreateCameraAcquisitionMode(CapAcquisitionMode acquisitionMode)
        {
            if (!CapAcquisitionModes.Contains(acquisitionMode))
                throw new NotSupportedException($"{acquisitionMode} is not supported by {Name}.");
            // Without camera capabilities there is no acquisition mode object; the mode is carried by the context.
            return NotCapAvailableCameraAcquisitionModeOf(acquisitionMode);
        }

        /// <summary>
        /// The acquisition mode is not used; each call creates a fresh server context and wraps it
        /// in an IomCameraContext.
        /// </summary>
        protected virtual IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode acquisitionMode)
            => CreateIomCameraContext(acquisitionMode);

        /// <summary>
        /// Each call asks the server for a new task through the COM dispatcher and wraps it in an
        /// IomCameraTask; the acquisition mode is not used.
        /// </summary>
        protected virtual IDisposable<ICameraTask> CreateCameraTask(ICapCameraAcquisitionMode acquisitionMode)
            => new IomCameraTask(PlatformAccess, Invoke(() => IOMCameraDetector.CreateTask())).ToDisposable();

        /// <summary>
        /// Throws for this detector; a derived detector must override it to hand out exposure
        /// settings objects.
        /// </summary>
        protected virtual IDisposable<ICameraExposureSettings> CreateCameraExposureSettings(ICapCameraAcquisitionMode acquisitionMode)
            => throw new NotSupportedException($"Exposure settings objects come with camera capabilities, which {Name} does not use.");

        /// <summary>
        /// The context receives this detector, so it can read MaximumReadOutArea and
        /// SupportedBinningModes through the IIomCameraDetector interface.
        /// </summary>
        protected IDisposable<IomCameraContext> CreateIomCameraContext(ICapCameraAcquisitionMode acquisitionMode)
            => new IomCameraContext(PlatformAccess, this, Invoke(() => IOMCameraDetector.CreateContext())).ToDisposable();

        /// <summary>
        /// Runs the function on the COM dispatcher and returns its result to the caller.
        /// </summary>
        protected T Invoke<T>(Func<T> function) => PlatformAccess.COMDispatcher.Invoke(function);

        protected void Invoke(Action action) => PlatformAccess.COMDispatcher.Invoke(action);

        /// <summary>
        /// The argument is ignored: the shared Instance is wrapped together with null as the second
        /// constructor argument.
        /// </summary>
        private static IDisposable<ICapCameraAcquisitionMode> NotCapAvailableCameraAcquisitionModeOf(CapAcquisitionMode acquisitionMode)
            => new Disposable<ICapCameraAcquisitionMode>(Generic.Camera.NotCapAvailableCameraAcquisitionMode.Instance, null);

        /// <summary>
        /// The server value is converted before posting, so the dispatched handlers receive the
        /// platform DetectorInsertionState.
        /// </summary>
        private void OnInsertionStateChanged(IomAcquisitionCoreRCW.DetectorInsertionState state)
        {
            var ompState = state.ToOmpDetectorInsertionState();
            PlatformAccess.EventDispatcher.Post(() => InsertionStateChanged?.Invoke(ompState));
        }

        #region IIomCameraDetector

        /// <summary>
        /// The explicit members keep the interface off the class's public surface. Each one
        /// forwards to the protected virtual member of the same name.
        /// </summary>
        Detector IIomCameraDetector.Id => Id;
        string IIomCameraDetector.Name => Name;
        string IIomCameraDetector.CommercialName => CommercialName;
        CameraLocation IIomCameraDetector.Location => Location;
        DetectorInsertionState IIomCameraDetector.InsertionState => InsertionState;
        double IIomCameraDetector.InsertionDelay => InsertionDelay;
        CameraState IIomCameraDetector.State => State;
        bool IIomCameraDetector.Insertable => Insertable;
        bool IIomCameraDetector.DoseSensitive => DoseSensitive;
        IVector IIomCameraDetector.PixelSize => PixelSize;
        CorrectionMode[] IIomCameraDetector.SupportedCorrectionModes => SupportedCorrectionModes;
        CameraReadoutArea[] IIomCameraDetector.SupportedReadoutAreas => SupportedReadoutAreas;
        BinningMode[] IIomCameraDetector.SupportedBinningModes => SupportedBinningModes;
        Rectangle IIomCameraDetector.MaximumReadOutArea => MaximumReadOutArea;
        ShutteringMode IIomCameraDetector.ShutteringMode { get => ShutteringMode; set => ShutteringMode = value; }
        ShutteringMode[] IIomCameraDetector.AvailableShutteringModes => AvailableShutteringModes;
        bool IIomCameraDetector.SupportsPreExposure => SupportsPreExposure;
        CameraAcquisitionMode[] IIomCameraDetector.SupportedAcquisitionModes => SupportedAcquisitionModes;
        IEnumerable<ImageFileFormat> IIomCameraDetector.SupportedFileFormats => SupportedFileFormats;
        IEnumerable<int> IIomCameraDetector.SupportedSuperResolutionFactors => SupportedSuperResolutionFactors;
        /// <summary>
        /// Events returns the detector itself, so subscriptions land on the private events declared
        /// at the top of the class.
        /// </summary>
        IIomCameraDetectorEvents IIomCameraDetector.Events => this;
        void IIomCameraDetector.Enable() => Enable();
        void IIomCameraDetector.Insert() => Insert();
        void IIomCameraDetector.Retract() => Retract();
        IDisposable<ICapCameraAcquisitionMode> IIomCameraDetector.CreateCameraAcquisitionMode(CapAcquisitionMode acquisitionMode) => CreateCameraAcquisitionMode(acquisitionMode);
        IDisposable<ICameraContext> IIomCameraDetector.CreateCameraContext(ICapCameraAcquisitionMode acquisitionMode) => CreateCameraContext(acquisitionMode);
        IDisposable<ICameraTask> IIomCameraDetector.CreateCameraTask(ICapCameraAcquisitionMode acquisitionMode) => CreateCameraTask(acquisitionMode);
        IDisposable<ICameraExposureSettings> IIomCameraDetector.CreateCameraExposureSettings(ICapCameraAcquisitionMode acquisitionMode) => CreateCameraExposureSettings(acquisitionMode);

        /// <summary>
        /// The explicit event accessors add and remove handlers on the private events, which are
        /// raised only from this class.
        /// </summary>
        event Action<DetectorInsertionState> IIomCameraDetectorEvents.InsertionStateChanged { add => InsertionStateChanged += value; remove => InsertionStateChanged -= value; }
        event Action<CameraState> IIomCameraDetectorEvents.StateChanged { add => StateChanged += value; remove => StateChanged -= value; }

        #endregion
    }

    /// <summary>
    /// The settings of one acquisition on an IOM camera, kept in the server's camera context. One class serves the
    /// context interfaces of every camera type; a camera reads the settings its type has.
    /// </summary>
    public class IomCameraContext : CameraContextBase<IIomCameraDetector, ICameraContext2>,
        Rendario.Applications.Common.Omp.Interface.ICetaCameraContext,
        Rendario.Applications.Common.Omp.Interface.Interface.ICetaFCameraContext,
        Rendario.Applications.Common.Omp.Interface.IFalconECContext,
        Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext,
        Rendario.Applications.Common.Omp.Interface.IFlucamCameraContext
    {
        /// <summary>
        /// Holds the value last assigned. The server only receives a converted copy, so the getter
        /// returns this field and does not read the server back.
        /// </summary>
        private IImageStorageParameters fractionStorageParameters;

        public IomCameraContext(IPlatformAccess platformAccess, IIomCameraDetector iomCameraDetector, ICameraContext2 iomCameraContext)
            : base(platformAccess, iomCameraDetector, iomCameraContext)
        {
        }

        /// <summary>The server's context this one keeps its settings in.</summary>
        public ICameraContext2 IomContext => IOMCameraContext;

        /// <summary>
        /// Same routing as the detector's Invoke: the function runs on the COM dispatcher and its
        /// result is returned.
        /// </summary>
        private T Invoke<T>(Func<T> function) => PlatformAccess.COMDispatcher.Invoke(function);

        protected override CameraAcquisitionMode AcquisitionMode
        {
            get => Invoke(() => IOMCameraContext.AcquisitionMode).ToOmpCameraAcquisitionMode();
            set => Invoke(() => IOMCameraContext.AcquisitionMode = value.ToIomCameraAcquisitionMode());
        }

        protected override CorrectionMode CorrectionMode
        {
            get => Invoke(() => IOMCameraContext.CorrectionMode).ToOmpCorrectionMode();
            set => Invoke(() => IOMCameraContext.CorrectionMode = value.ToIomCorrectionMode());
        }

        protected override double ExposureTime
        {
            get => Invoke(() => IOMCameraContext.ExposureTime);
            set => Invoke(() => IOMCameraContext.ExposureTime = value);
        }

        /// <summary>
        /// The range runs from the minimum to the maximum exposure time that the server reports for
        /// this context's camera.
        /// </summary>
        protected override RangeData<double> ExposureTimeRange => new RangeData<double>(IOMCameraContext.Camera.MinimumExposureTime, IOMCameraContext.Camera.MaximumExposureTime);

        protected override CameraReadoutArea FixedReadoutArea
        {
            get => Invoke(() => IOMCameraContext.FixedReadoutArea).ToOmpCameraReadoutArea();
            set => Invoke(() => IOMCameraContext.FixedReadoutArea = value.ToIomFixedReadoutArea());
        }

        /// <summary>
        /// Taken from the detector, so it is the full sensor rectangle unless the detector
        /// overrides it.
        /// </summary>
        protected override Rectangle MaximumReadOutArea => IomCameraDetector.MaximumReadOutArea;

        protected override Rendario.Imaging.gen.Pipeline.IPipelineSource Output => IOMCameraContext.Output;

        /// <summary>
        /// The getter converts the server's binning to an IResolution. The setter builds a server
        /// size object that is assigned on the COM dispatcher and disposed when the using block
        /// ends.
        /// </summary>
        protected override IResolution PixelBinning
        {
            get => Invoke(() => IOMCameraContext.Binning).ToResolution(false);
            set
            {
                using (var binning = value.ToSize2DInt())
                {
                    Invoke(() => IOMCameraContext.Binning = binning.Object);
                }
            }
        }

        /// <summary>
        /// Built the same way as PixelBinning: a converted server rectangle is assigned on the COM
        /// dispatcher and then disposed.
        /// </summary>
        protected override Rectangle ReadoutArea
        {
            get => Invoke(() => IOMCameraContext.ReadoutArea).ToRectangle(false);
            set
            {
                using (var area = value.ToRectangleInt())
                {
                    Invoke(() => IOMCameraContext.ReadoutArea = area.Object);
                }
            }
        }

        protected override BinningMode[] SupportedBinningModes => IomCameraDetector.SupportedBinningModes;

        /// <summary>
        /// Each supported binning factor b becomes a square Resolution(b, b), so 2 gives 2 by 2.
        /// </summary>
        protected override IResolution[] SupportedBinnings => IOMCameraContext.Camera.SupportedBinnings.Select(b => (IResolution)new Resolution(b, b)).ToArray();

        /// <summary>
        /// Runs on the COM dispatcher and returns the boolean that the server's Revise reports.
        /// </summary>
        protected override bool Revise() => Invoke(() => IOMCameraContext.Revise());

        // Ceta
        bool Rendario.Applications.Common.Omp.Interface.ICetaCameraContext.CloseShutterDuringReadout { get => IOMCameraContext.CloseShutterDuringReadout; set => IOMCameraContext.CloseShutterDuringReadout = value; }
        /// <summary>
        /// The Ceta members pass straight to the server context with no conversion.
        /// </summary>
        bool Rendario.Applications.Common.Omp.Interface.ICetaCameraContext.CorrelatedDoubleSampling { get => IOMCameraContext.CorrelatedDoubleSampling; set => IOMCameraContext.CorrelatedDoubleSampling = value; }
        int Rendario.Applications.Common.Omp.Interface.ICetaCameraContext.NumberOfCombinedSubFrames { get => IOMCameraContext.NumberOfCombinedSubFrames; set => IOMCameraContext.NumberOfCombinedSubFrames = value; }
        Size Rendario.Applications.Common.Omp.Interface.ICetaCameraContext.PixelSkipping { get => IOMCameraContext.PixelSkipping; set => IOMCameraContext.PixelSkipping = value; }

        // Fractionating cameras
        bool Rendario.Applications.Common.Omp.Interface.Interface.IFractionatingCameraContext.AlignIntegratedImage { get => IOMCameraContext.AlignIntegratedImage; set => IOMCameraContext.AlignIntegratedImage = value; }

        /// <summary>
        /// The server needs RootStoragePath to build its storage parameters, so the value is
        /// converted against the current path at the moment it is set.
        /// </summary>
        IImageStorageParameters Rendario.Applications.Common.Omp.Interface.Interface.IFractionatingCameraContext.FractionStorageParameters
        {
            get => fractionStorageParameters;
            set
            {
                fractionStorageParameters = value;
                // A null value gives null here, which clears the server's storage parameters.
                var iom = value?.ToIomGatanDoseFractionsStorageParameters(IOMCameraContext.RootStoragePath);
                IOMCameraContext.FractionStorageParameters = iom?.Object;
            }
        }

        /// <summary>
        /// A null fractionation on the server reads as null. Setting null assigns null to the
        /// server.
        /// </summary>
        IFractionationType Rendario.Applications.Common.Omp.Interface.Interface.IFractionatingCameraContext.Fractionation
        {
            get => IOMCameraContext.Fractionation?.ToOmpFractionationType(false);
            set => IOMCameraContext.Fractionation = value?.ToIomFractionationType()?.Object;
        }

        /// <summary>The frames the camera reads out during the exposure.</summary>
        int Rendario.Applications.Common.Omp.Interface.Interface.IFractionatingCameraContext.NumberOfFrames
            => Math.Max(1, (int)Math.Round(IOMCameraContext.ExposureTime / IOMCameraContext.Camera.FrameTime));

        // Falcon and BioQuantum
        bool Rendario.Applications.Common.Omp.Interface.IFalconECContext.ElectronCounting { get => IOMCameraContext.ElectronCounting; set => IOMCameraContext.ElectronCounting = value; }
        /// <summary>
        /// The recording members map one to one onto server context properties with the same names.
        /// </summary>
        bool Rendario.Applications.Common.Omp.Interface.IFalconECContext.RecordFinalImage { get => IOMCameraContext.RecordFinalImage; set => IOMCameraContext.RecordFinalImage = value; }
        string Rendario.Applications.Common.Omp.Interface.IFalconECContext.RecordingLabel { get => IOMCameraContext.RecordingLabel; set => IOMCameraContext.RecordingLabel = value; }
        /// <summary>
        /// The Gatan interface's ElectronCounting and the Falcon one write the same server
        /// property, so setting either one changes both.
        /// </summary>
        bool Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext.ElectronCounting { get => IOMCameraContext.ElectronCounting; set => IOMCameraContext.ElectronCounting = value; }
        string Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext.RootStoragePath { get => IOMCameraContext.RootStoragePath; set => IOMCameraContext.RootStoragePath = value; }
        int Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext.StoredSuperResolutionFactor { get => IOMCameraContext.StoredSuperResolutionFactor; set => IOMCameraContext.StoredSuperResolutionFactor = value; }

        /// <summary>
        /// Handlers are added directly to the server context's DataAvailable event, so they are
        /// called with whatever string the server passes.
        /// </summary>
        event Action<string> Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext.DataAvailable
        {
            add => IOMCameraContext.DataAvailable += value;
            remove => IOMCameraContext.DataAvailable -= value;
        }

        Rendario.Applications.Common.Omp.Interface.Interface.IReferenceImageSettings Rendario.Applications.Common.Omp.Interface.Interface.IGatanDirectDetectionCameraContext.ReferenceImageSettings
        {
            // Both directions convert on every access, so the value read back is a new object each
            // time.
            get => IOMCameraContext.ReferenceImageSettings.ToOmpReferenceImageSettings();
            set => IOMCameraContext.ReferenceImageSettings = value.ToIomReferenceImageSettings();
        }

        // Flucam
        double Rendario.Applications.Common.Omp.Interface.IFlucamCameraContext.Gain { get => IOMCameraContext.Gain; set => IOMCameraContext.Gain = value; }
        /// <summary>
        /// Only sets HdrExposure to true; this interface offers no way to turn it off.
        /// </summary>
        void Rendario.Applications.Common.Omp.Interface.IFlucamCameraContext.EnableHDRExposureSettings() => IOMCameraContext.HdrExposure = true;
    }

    /// <summary>
    /// A task of an IOM camera: it runs the acquisition into the context it is given.
    /// </summary>
    public class IomCameraTask : CameraTaskBase<ICameraTask2>
    {
        /// <summary>
        /// Keeps the object that was assigned, so the getter returns the caller's context rather
        /// than the server's.
        /// </summary>
        private ICameraContext context;

        public IomCameraTask(IPlatformAccess platformAccess, ICameraTask2 iomCameraTask)
            : base(platformAccess, iomCameraTask)
        {
            // The handler is attached at once, and its detachment is pushed onto the dispose stack
            // to run when the task is disposed.
            iomCameraTask.ExposureFinished += RaiseExposureFinished;
            DisposeStack.Push(new DisposableAction(() => iomCameraTask.ExposureFinished -= RaiseExposureFinished));
        }

        /// <summary>
        /// The state is read from the server task on every access and converted to the platform
        /// enumeration.
        /// </summary>
        protected override ServerTaskState State => IOMServerTask.State.ToOmpServerTaskState();

        protected override ICameraContext Context
        {
            get => context;
            // Only an IomCameraContext has a server context to hand to the server task. Any other
            // value, null included, throws ArgumentException.
            set
            {
                context = value;
                // Only contexts of the IOM cameras can be run by an IOM camera task.
                IOMServerTask.Context = (value as IomCameraContext)?.IomContext
                                        ?? throw new ArgumentException($"{value?.GetType().Name} is not a context of an IOM camera.", nameof(value));
            }
        }

        /// <summary>
        /// Start, Stop and Abort run on the COM dispatcher.
        /// </summary>
        protected override void Start() => PlatformAccess.COMDispatcher.Invoke(() => IOMServerTask.Start());
        protected override void Stop() => PlatformAccess.COMDispatcher.Invoke(() => IOMServerTask.Stop());
        /// <summary>
        /// Abort issues the same server Stop call as Stop.
        /// </summary>
        protected override void Abort() => PlatformAccess.COMDispatcher.Invoke(() => IOMServerTask.Stop());
        /// <summary>
        /// Wait calls the server task directly rather than through the COM dispatcher.
        /// </summary>
        protected override void Wait() => IOMServerTask.Wait();
    }
}
