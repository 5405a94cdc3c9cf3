// IomModelBase<TIom>, which holds the IOM object a model wraps, and the *Base<TIom> classes of the OMP models: each holds
// what its subclass overrides and uses, and implements its OMP interface by forwarding to the abstract members.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Models;
using Rendario;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;
using Rendario.SharedObjects;
using Rendario.Types;
using Rendario.Imaging.gen.Pipeline;
using Rendario.Common.gen;
using IOM = IomEnergyFilterRCW;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.Interfaces.SampleLoading;

namespace TemApp.OneOmp.Base
{
    /// <summary>What the IOM-backed bases below share: log, platform, instrument and the IOM object they wrap.</summary>
    public abstract class IomModelBase<TIom> : CacheableModel where TIom : class
    {
        /// <summary>
        /// It is named after the concrete subclass through GetType(), so log lines carry the real
        /// model type; the protected setter lets a subclass replace it.
        /// </summary>
        protected ILogMessage Log { get; set; }
        /// <summary>
        /// Full constructor: the dispose stack goes to CacheableModel, while platform access and
        /// instrument are kept for subclasses; some derived bases below pass null for one or both
        /// of these.
        /// </summary>
        protected IomModelBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iom) : base(disposeStack)
        {
            PlatformAccess = platformAccess;
            Instrument = instrument;
            Iom = iom;
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }
        /// <summary>
        /// Short constructor for models built on a single IOM object: no dispose stack reaches
        /// CacheableModel, and PlatformAccess and Instrument stay null, so such a model has neither
        /// platform access nor instrument.
        /// </summary>
        protected IomModelBase(TIom iom)
        {
            Iom = iom;
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }
        protected IPlatformAccess PlatformAccess { get; }
        protected Rendario.Applications.Common.Omp.Interface.IInstrument Instrument { get; }
        /// <summary>
        /// Set only in a constructor; each derived base exposes it again under its own name
        /// (IOMGauge, IOMScreen and so on), and those names are plain reads of this property.
        /// </summary>
        protected TIom Iom { get; }
    }

    /// <summary>
    /// Acquisition model with no IOM object of its own: it derives straight from CacheableModel and
    /// implements IAcquisition by forwarding each explicit interface member to the protected
    /// abstract member beside it.
    /// </summary>
    public abstract class AcquisitionBase : CacheableModel, IAcquisition 
    {
        protected ILogMessage Log { get; set; }
        /// <summary>
        /// Only the dispose stack and the instrument are taken by this constructor.
        /// </summary>
        protected AcquisitionBase(IDisposeStack disposeStack, Rendario.Applications.Common.Omp.Interface.IInstrument instrument) : base(disposeStack)
        {
            Instrument = instrument;
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }
        protected IPlatformAccess PlatformAccess { get; }
        protected Rendario.Applications.Common.Omp.Interface.IInstrument Instrument { get; }
        /// <summary>
        /// Three AcquireCcdImage overloads: by camera setting, returning a RawImageResult, and by
        /// FluCam detector, either with its acquisition parameters or with exposure time and gain
        /// given directly, returning a RawImage.
        /// </summary>
        protected abstract RawImageResult AcquireCcdImage(ICameraSetting camera);
        /// <summary>
        /// Explicit implementation: the member is reachable only through IAcquisition, and a
        /// subclass changes behaviour by overriding the protected abstract member, never this line.
        /// </summary>
        RawImageResult IAcquisition.AcquireCcdImage(ICameraSetting camera) => AcquireCcdImage(camera);
        protected abstract RawImage AcquireCcdImage(IFluCamDetector cameraDetector, IFlucamAcqParams acqParams);
        RawImage IAcquisition.AcquireCcdImage(IFluCamDetector cameraDetector, IFlucamAcqParams acqParams) => AcquireCcdImage(cameraDetector, acqParams);
        protected abstract RawImage AcquireCcdImage(IFluCamDetector cameraDetector, double exposureTime, double gain);
        RawImage IAcquisition.AcquireCcdImage(IFluCamDetector cameraDetector, double exposureTime, double gain) => AcquireCcdImage(cameraDetector, exposureTime, gain);
        protected abstract RawImage AcquireImage(IScanningDetector scanningDetector, IRasterScanParams scanParams);
        RawImage IAcquisition.AcquireImage(IScanningDetector scanningDetector, IRasterScanParams scanParams) => AcquireImage(scanningDetector, scanParams);
        /// <summary>
        /// The multi-detector forms return a sequence of string-keyed pairs rather than a
        /// dictionary, so their order and any repeated keys are whatever the subclass yields.
        /// </summary>
        protected abstract IEnumerable<KeyValuePair<string, RawImage>> AcquireImages(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams);
        IEnumerable<KeyValuePair<string, RawImage>> IAcquisition.AcquireImages(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams) => AcquireImages(scanningDetectors, scanParams);
        protected abstract IEnumerable<KeyValuePair<string, RawImageResult>> AcquireImagesWithMetadata(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams);
        IEnumerable<KeyValuePair<string, RawImageResult>> IAcquisition.AcquireImagesWithMetadata(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams) => AcquireImagesWithMetadata(scanningDetectors, scanParams);
        protected abstract RawImage AcquireNextSynchronizedFrame();
        RawImage IAcquisition.AcquireNextSynchronizedFrame() => AcquireNextSynchronizedFrame();
        protected abstract IEnumerable<KeyValuePair<string, RawImage>> AcquireNextSynchronizedFrames();
        IEnumerable<KeyValuePair<string, RawImage>> IAcquisition.AcquireNextSynchronizedFrames() => AcquireNextSynchronizedFrames();
        protected abstract RawImage ActivateCcdAcquisition(IContinuousAcquisition detector, ICameraAcqParams acqParams, long integrationCount);
        RawImage IAcquisition.ActivateCcdAcquisition(IContinuousAcquisition detector, ICameraAcqParams acqParams, long integrationCount) => ActivateCcdAcquisition(detector, acqParams, integrationCount);
        protected abstract RawImage ActivateContinuousImaging(IScanningDetector scanningDetector, IRasterScanParams scanParams, long averageCount);
        RawImage IAcquisition.ActivateContinuousImaging(IScanningDetector scanningDetector, IRasterScanParams scanParams, long averageCount) => ActivateContinuousImaging(scanningDetector, scanParams, averageCount);
        protected abstract RawImage ActivateFlucamAcquisition(IFluCamDetector detector, IFlucamAcqParams acqParams, long integrationCount);
        RawImage IAcquisition.ActivateFlucamAcquisition(IFluCamDetector detector, IFlucamAcqParams acqParams, long integrationCount) => ActivateFlucamAcquisition(detector, acqParams, integrationCount);
        protected abstract void ActivateSynchronizedImaging(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams);
        void IAcquisition.ActivateSynchronizedImaging(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams) => ActivateSynchronizedImaging(scanningDetectors, scanParams);
        /// <summary>
        /// Abstract properties are forwarded the same way; CurrentCamera is the only settable one
        /// here, and its interface setter passes the value straight to the subclass.
        /// </summary>
        protected abstract IEnumerable<ICameraDetector> AvailableCameras { get; }
        IEnumerable<ICameraDetector> IAcquisition.AvailableCameras { get => AvailableCameras; }
        protected abstract ICameraDetector CurrentCamera { get; set; }
        ICameraDetector IAcquisition.CurrentCamera { get => CurrentCamera; set => CurrentCamera = value; }
        protected abstract void DeactivateAcquisition();
        void IAcquisition.DeactivateAcquisition() => DeactivateAcquisition();
        protected abstract void DeactivateCcdAcquisition(IContinuousAcquisition detector);
        void IAcquisition.DeactivateCcdAcquisition(IContinuousAcquisition detector) => DeactivateCcdAcquisition(detector);
        protected abstract void DeactivateFlucamAcquisition(IFluCamDetector detector);
        void IAcquisition.DeactivateFlucamAcquisition(IFluCamDetector detector) => DeactivateFlucamAcquisition(detector);
        protected abstract IFluCamDetector FindFluCam();
        IFluCamDetector IAcquisition.FindFluCam() => FindFluCam();
        protected abstract ICameraSetting GetCameraSetting(string name);
        ICameraSetting IAcquisition.GetCameraSetting(string name) => GetCameraSetting(name);
        /// <summary>
        /// The dwell time range comes back as one RangeData&lt;double&gt;, with no out-parameter
        /// form on this interface.
        /// </summary>
        protected abstract RangeData<double> GetDwellTimeMinMax();
        RangeData<double> IAcquisition.GetDwellTimeMinMax() => GetDwellTimeMinMax();
        protected abstract IEnumerable<IResolution> GetSupportedScanningResolutions();
        IEnumerable<IResolution> IAcquisition.GetSupportedScanningResolutions() => GetSupportedScanningResolutions();
        protected abstract bool IsFlucamOnAcquisitionServer { get; }
        bool IAcquisition.IsFlucamOnAcquisitionServer { get => IsFlucamOnAcquisitionServer; }
        /// <summary>
        /// Private events: outside code subscribes through IAcquisition and only this class can
        /// invoke them, so subclasses report through RaiseAcquisitionStarted and
        /// RaiseAcquisitionFinished.
        /// </summary>
        private event EventHandler<EventArgs<double>> AcquisitionStarted;
        private event EventHandler AcquisitionFinished;
        /// <summary>
        /// The interface accessors add to and remove from the private events, so a handler added
        /// through IAcquisition is one the Raise methods will call.
        /// </summary>
        event EventHandler<EventArgs<double>> IAcquisition.AcquisitionStarted { add => AcquisitionStarted += value; remove => AcquisitionStarted -= value; }
        event EventHandler IAcquisition.AcquisitionFinished { add => AcquisitionFinished += value; remove => AcquisitionFinished -= value; }
        /// <summary>Raised with the frame time of the scan that started.</summary>
        protected void RaiseAcquisitionStarted(double frameTime) => AcquisitionStarted?.Invoke(this, new EventArgs<double>(frameTime));
        /// <summary>
        /// Unlike the Raise methods of the IOM bases below, both Raise methods here invoke handlers
        /// at once on the calling thread; with no subscribers the null-conditional call does
        /// nothing.
        /// </summary>
        protected void RaiseAcquisitionFinished() => AcquisitionFinished?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Uses the short IomModelBase constructor, so it has no dispose stack, platform access or
    /// instrument.
    /// </summary>
    public abstract class CapParameterValidationBase<TIom> : IomModelBase<TIom>, ICapParameterValidation where TIom : class
    {
        protected CapParameterValidationBase(TIom iomParameterValidation) : base(iomParameterValidation) { }
        protected TIom IOMParameterValidation => Iom;
        protected abstract bool Revise();
        /// <summary>
        /// The interface call returns the subclass's bool from Revise unchanged.
        /// </summary>
        bool ICapParameterValidation.Revise() => Revise();
    }

    /// <summary>
    /// Takes the full constructor; IOMCmosProtector is only the wrapped object under this
    /// component's name.
    /// </summary>
    public abstract class CmosProtectorBase<TIom> : IomModelBase<TIom>, ICmosProtector where TIom : class
    {
        protected CmosProtectorBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomCmosProtector) : base(disposeStack, platformAccess, instrument, iomCmosProtector) { }
        protected TIom IOMCmosProtector => Iom;
        protected abstract CmosProtectorState GetState();
        CmosProtectorState ICmosProtector.GetState() => GetState();
    }

    /// <summary>
    /// The wrapped object is read as IOMVacuum; starting the cycle and reading its state are both
    /// left to the subclass.
    /// </summary>
    public abstract class ColumnBufferCycleBase<TIom> : IomModelBase<TIom>, IColumnBufferCycle where TIom : class
    {
        protected ColumnBufferCycleBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomVacuum) : base(disposeStack, platformAccess, instrument, iomVacuum) { }
        protected TIom IOMVacuum => Iom;
        protected abstract BufferCycleState BufferCycleState { get; }
        BufferCycleState IColumnBufferCycle.BufferCycleState { get => BufferCycleState; }
        protected abstract void StartBufferCycle();
        void IColumnBufferCycle.StartBufferCycle() => StartBufferCycle();
    }

    /// <summary>
    /// Read-only description of the instrument: every member is a get-only property forwarded to
    /// the subclass.
    /// </summary>
    public abstract class ConfigurationBase<TIom> : IomModelBase<TIom>, IConfiguration where TIom : class
    {
        /// <summary>
        /// Passes null for platform access, so PlatformAccess is null in every configuration model.
        /// </summary>
        protected ConfigurationBase(IDisposeStack disposeStack, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomConfiguration) : base(disposeStack, null, instrument, iomConfiguration) { }
        protected TIom IOMConfiguration => Iom;
        protected abstract bool AutoloaderAvailable { get; }
        bool IConfiguration.AutoloaderAvailable { get => AutoloaderAvailable; }
        protected abstract bool AutomatedCryoBoxAvailable { get; }
        bool IConfiguration.AutomatedCryoBoxAvailable { get => AutomatedCryoBoxAvailable; }
        protected abstract bool AutomaticAperturesAvailable { get; }
        bool IConfiguration.AutomaticAperturesAvailable { get => AutomaticAperturesAvailable; }
        protected abstract CompuStagePiezoConfiguration CompuStagePiezoConfiguration { get; }
        CompuStagePiezoConfiguration IConfiguration.CompuStagePiezoConfiguration { get => CompuStagePiezoConfiguration; }
        protected abstract CondenserLensSystem CondenserLensSystem { get; }
        CondenserLensSystem IConfiguration.CondenserLensSystem { get => CondenserLensSystem; }
        protected abstract bool EdxAvailable { get; }
        bool IConfiguration.EdxAvailable { get => EdxAvailable; }
        protected abstract FegType Feg { get; }
        FegType IConfiguration.Feg { get => Feg; }
        protected abstract bool FlucamAvailable { get; }
        bool IConfiguration.FlucamAvailable { get => FlucamAvailable; }
        protected abstract bool HealthMonitoringAvailable { get; }
        bool IConfiguration.HealthMonitoringAvailable { get => HealthMonitoringAvailable; }
        protected abstract bool ImageCorrectorAvailable { get; }
        bool IConfiguration.ImageCorrectorAvailable { get => ImageCorrectorAvailable; }
        protected abstract string InstrumentSerial { get; }
        string IConfiguration.InstrumentSerial { get => InstrumentSerial; }
        protected abstract bool IsIntegratedVibrationIsolationSystemConfigured { get; }
        bool IConfiguration.IsIntegratedVibrationIsolationSystemConfigured { get => IsIntegratedVibrationIsolationSystemConfigured; }
        protected abstract bool IsLorentzModeAvailable { get; }
        bool IConfiguration.IsLorentzModeAvailable { get => IsLorentzModeAvailable; }
        protected abstract bool IsMonochromatorAvailable { get; }
        bool IConfiguration.IsMonochromatorAvailable { get => IsMonochromatorAvailable; }
        protected abstract bool MonochromatorAvailable { get; }
        bool IConfiguration.MonochromatorAvailable { get => MonochromatorAvailable; }
        protected abstract ObjectiveLensType ObjectiveLensType { get; }
        ObjectiveLensType IConfiguration.ObjectiveLensType { get => ObjectiveLensType; }
        protected abstract bool PhasePlateAvailable { get; }
        bool IConfiguration.PhasePlateAvailable { get => PhasePlateAvailable; }
        protected abstract bool ProbeCorrectorAvailable { get; }
        bool IConfiguration.ProbeCorrectorAvailable { get => ProbeCorrectorAvailable; }
        protected abstract MicroscopeType ProductFamily { get; }
        MicroscopeType IConfiguration.ProductFamily { get => ProductFamily; }
        protected abstract string ProductId { get; }
        string IConfiguration.ProductId { get => ProductId; }
        protected abstract string ProductVersion { get; }
        string IConfiguration.ProductVersion { get => ProductVersion; }
        protected abstract bool StemAvailable { get; }
        bool IConfiguration.StemAvailable { get => StemAvailable; }
        /// <summary>
        /// TemServerVersion is a System.Version, so callers can compare it with the Version
        /// comparison operators.
        /// </summary>
        protected abstract Version TemServerVersion { get; }
        Version IConfiguration.TemServerVersion { get => TemServerVersion; }
    }

    /// <summary>
    /// Not built on IomModelBase: it derives from CacheableModel and declares no constructor, so
    /// the compiler's default one calls CacheableModel's parameterless constructor.
    /// </summary>
    public abstract class DetectorContextBase<TIom> : CacheableModel, IDetectorContext where TIom : class
    {
        protected ILogMessage Log { get; set; }
        protected IPlatformAccess PlatformAccess { get; }
        protected Rendario.Applications.Common.Omp.Interface.IInstrument Instrument { get; }
        protected TIom IOMDetectorContext { get; }
        /// <summary>
        /// Output and Source are the only members forwarded through IDetectorContext.
        /// </summary>
        protected abstract IPipelineSource Output { get; }
        IPipelineSource IDetectorContext.Output { get => Output; }
        protected abstract object Source { get; }
        object IDetectorContext.Source { get => Source; }
    }

    public abstract class EdxDetectorBase<TIom> : IomModelBase<TIom>, IEdxDetector where TIom : class
    {
        protected EdxDetectorBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomEdxDetector) : base(disposeStack, platformAccess, instrument, iomEdxDetector) { }
        protected TIom IOMEdxDetector => Iom;
        protected abstract string CommercialName { get; }
        string IEdxDetector.CommercialName { get => CommercialName; }
        protected abstract IEdxTask CreateTask();
        IEdxTask IEdxDetector.CreateTask() => CreateTask();
        protected abstract void Disable();
        void IEdxDetector.Disable() => Disable();
        protected abstract IEnumerable<double> Dispersions { get; }
        IEnumerable<double> IEdxDetector.Dispersions { get => Dispersions; }
        protected abstract void Enable();
        void IEdxDetector.Enable() => Enable();
        protected abstract Rendario.Applications.Common.Omp.Interface.Detector Id { get; }
        Rendario.Applications.Common.Omp.Interface.Detector IEdxDetector.Id { get => Id; }
        protected abstract void Insert();
        void IEdxDetector.Insert() => Insert();
        protected abstract DetectorInsertionState InsertionState { get; }
        DetectorInsertionState IEdxDetector.InsertionState { get => InsertionState; }
        protected abstract bool IsAvailable { get; }
        bool IEdxDetector.IsAvailable { get => IsAvailable; }
        protected abstract bool IsEnabled { get; }
        bool IEdxDetector.IsEnabled { get => IsEnabled; }
        protected abstract bool IsRetractable { get; }
        bool IEdxDetector.IsRetractable { get => IsRetractable; }
        protected abstract string Name { get; }
        string IEdxDetector.Name { get => Name; }
        protected abstract void Retract();
        void IEdxDetector.Retract() => Retract();
        protected abstract IEnumerable<double> ShapingTimes { get; }
        IEnumerable<double> IEdxDetector.ShapingTimes { get => ShapingTimes; }
        protected abstract DetectorType Type { get; }
        DetectorType IEdxDetector.Type { get => Type; }
    }

    public abstract class EdxDetectorContextBase<TIom> : IomModelBase<TIom>, IEdxDetectorContext where TIom : class
    {
        /// <summary>
        /// Short base constructor: the IOM detector context is wrapped with no dispose stack,
        /// platform access or instrument.
        /// </summary>
        protected EdxDetectorContextBase(TIom iomDetectorContext, bool releaseContext) : base(iomDetectorContext)
        {
            // releaseContext
        }
        protected TIom IOMDetectorContext => Iom;
        /// <summary>
        /// BinCount, Dispersion and ShapingTime can be set through the interface; OffSet can only
        /// be read.
        /// </summary>
        protected abstract int BinCount { get; set; }
        int IEdxDetectorContext.BinCount { get => BinCount; set => BinCount = value; }
        protected abstract double Dispersion { get; set; }
        double IEdxDetectorContext.Dispersion { get => Dispersion; set => Dispersion = value; }
        protected abstract double OffSet { get; }
        double IEdxDetectorContext.OffSet { get => OffSet; }
        protected abstract IPipelineSource Output { get; }
        IPipelineSource IEdxDetectorContext.Output { get => Output; }
        protected abstract double ShapingTime { get; set; }
        double IEdxDetectorContext.ShapingTime { get => ShapingTime; set => ShapingTime = value; }
        protected abstract object Source { get; }
        object IEdxDetectorContext.Source { get => Source; }
        /// <summary>
        /// IOMSource hands out the wrapped IOM object itself, while Source is whatever the subclass
        /// returns, so the two can differ.
        /// </summary>
        object IEdxDetectorContext.IOMSource => IOMDetectorContext;
    }

    public abstract class EdxDetectorContextsBase<TIom> : IomModelBase<TIom>, IEdxDetectorContexts where TIom : class
    {
        /// <summary>
        /// Collection of EDX detector contexts: the dispose stack is passed on, platform access and
        /// instrument are null.
        /// </summary>
        protected EdxDetectorContextsBase(IDisposeStack disposeStack, TIom iomEdxDetectorContextCollection) : base(disposeStack, null, null, iomEdxDetectorContextCollection) { }
        protected TIom IOMEdxDetectorContexts => Iom;
        protected TIom IOMSource { get; }
        /// <summary>
        /// Add takes the OMP interface type, fully qualified, not an IOM context.
        /// </summary>
        protected abstract void Add(Rendario.Applications.Common.Omp.Interface.IEdxDetectorContext edxDetectorContext);
        void IEdxDetectorContexts.Add(Rendario.Applications.Common.Omp.Interface.IEdxDetectorContext edxDetectorContext) => Add(edxDetectorContext);
    }

    /// <summary>
    /// Energy filter model with two IOM type parameters; only the TIom1 object is wrapped as Iom
    /// and read as IOMEnergyFilter.
    /// </summary>
    public abstract class EnergyFilterBase<TIom1, TIom2> : IomModelBase<TIom1>, IEnergyFilter where TIom1 : class where TIom2 : class
    {
        protected EnergyFilterBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom1 iomEnergyFilter) : base(disposeStack, platformAccess, instrument, iomEnergyFilter) { }
        protected TIom1 IOMEnergyFilter => Iom;
        protected abstract double AdjustVoltage { get; set; }
        double IEnergyFilter.AdjustVoltage { get => AdjustVoltage; set => AdjustVoltage = value; }
        protected abstract IEnumerable<IEnergyFilterDriftTubeSettings> DriftTubeSettings { get; }
        /// <summary>
        /// Each read builds a new array from the subclass's sequence, so changing the array leaves
        /// the subclass's collection alone, and every read enumerates the sequence again.
        /// </summary>
        IEnergyFilterDriftTubeSettings[] IEnergyFilter.DriftTubeSettings { get => DriftTubeSettings.ToArray(); }
        protected abstract double DriftTubeVoltage { get; set; }
        double IEnergyFilter.DriftTubeVoltage { get => DriftTubeVoltage; set => DriftTubeVoltage = value; }
        protected abstract RangeData<double> GetHighTensionOffsetRange();
        RangeData<double> IEnergyFilter.GetHighTensionOffsetRange() => GetHighTensionOffsetRange();
        protected abstract RangeData<double> GetPrismEnergyShiftRange();
        RangeData<double> IEnergyFilter.GetPrismEnergyShiftRange() => GetPrismEnergyShiftRange();
        protected abstract string GetSelectedApertureName();
        string IEnergyFilter.GetSelectedApertureName() => GetSelectedApertureName();
        protected abstract RangeData<double> GetSlitWidthRange();
        RangeData<double> IEnergyFilter.GetSlitWidthRange() => GetSlitWidthRange();
        protected abstract double HighTensionOffset { get; set; }
        double IEnergyFilter.HighTensionOffset { get => HighTensionOffset; set => HighTensionOffset = value; }
        /// <summary>
        /// Protected only: the slit IOM object is there for subclass code and is not part of
        /// IEnergyFilter.
        /// </summary>
        protected abstract IOM.IEnergyFilterSlit IOMEnergyFilterSlit { get; }
        protected abstract void InsertSlit();
        void IEnergyFilter.InsertSlit() => InsertSlit();
        /// <summary>
        /// Declared here and forwarded through IEnergyFilter further down.
        /// </summary>
        protected abstract bool IsDriftTubeSupported { get; }
        /// <summary>The filter type from the name the server gives it (e.g. "Selectris X", "GIF Continuum").</summary>
        protected static EnergyFilterType ToEnergyFilterType(string name)
        {
            // Spaces are removed and letters upper-cased first, so "Selectris X", "selectrisx" and
            // "SELECTRIS X" all become "SELECTRISX"; null and a name made only of spaces become
            // empty.
            var key = (name ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            // An empty key means the instrument reports no filter.
            if (key.Length == 0) return EnergyFilterType.NoEnergyFilter;
            // The SELECTRISX test must come before SELECTRIS: "SELECTRISX" also starts with
            // "SELECTRIS" and would otherwise map to Selectris.
            if (key.StartsWith("SELECTRISX")) return EnergyFilterType.SelectrisX;
            if (key.StartsWith("SELECTRIS")) return EnergyFilterType.Selectris;
            // "GIF Continuum" becomes "GIFCONTINUUM", which contains GIF, so it maps to Gif; GIF
            // anywhere in the key counts, not only at the start, and every other name is Unknown.
            if (key.Contains("GIF")) return EnergyFilterType.Gif;
            return EnergyFilterType.Unknown;
        }

        /// <summary>Picks the drift tube setting to carry a new voltage: the one named like the active one, else the first.</summary>
        protected IEnergyFilterDriftTubeSettings GetNewDriftTubeVoltageSetting(IList<IEnergyFilterDriftTubeSettings> settings, double value)
        {
            // A null or empty list throws EnergyFilterException rather than returning null.
            if (settings == null || settings.Count == 0)
            {
                throw new EnergyFilterException("No drift tube settings are available.");
            }
            // The first setting is taken whatever its name, and the value is written into that
            // object itself, so the element in the caller's list is changed and then returned.
            var setting = settings[0];
            setting.Value = value;
            return setting;
        }
        bool IEnergyFilter.IsDriftTubeSupported { get => IsDriftTubeSupported; }
        protected abstract bool IsPropertySupported(EnergyFilterProperty prop);
        bool IEnergyFilter.IsPropertySupported(EnergyFilterProperty prop) => IsPropertySupported(prop);
        protected abstract bool IsSlitAvailable { get; }
        bool IEnergyFilter.IsSlitAvailable { get => IsSlitAvailable; }
        protected abstract bool IsSlitInserted { get; }
        bool IEnergyFilter.IsSlitInserted { get => IsSlitInserted; }
        protected abstract EnergyFilterMode Mode { get; set; }
        EnergyFilterMode IEnergyFilter.Mode { get => Mode; set => Mode = value; }
        protected abstract string Name { get; }
        string IEnergyFilter.Name { get => Name; }
        protected abstract double PrismEnergyShift { get; set; }
        double IEnergyFilter.PrismEnergyShift { get => PrismEnergyShift; set => PrismEnergyShift = value; }
        protected abstract void RetractSlit();
        void IEnergyFilter.RetractSlit() => RetractSlit();
        protected abstract void SelectAperture(string name);
        void IEnergyFilter.SelectAperture(string name) => SelectAperture(name);
        protected abstract double SlitWidth { get; set; }
        double IEnergyFilter.SlitWidth { get => SlitWidth; set => SlitWidth = value; }
        protected abstract EnergyFilterStatus Status { get; }
        EnergyFilterStatus IEnergyFilter.Status { get => Status; }
        protected abstract IEnumerable<string> SupportedApertures { get; }
        /// <summary>
        /// SupportedApertures and SupportedModes are copied to new arrays on each read, as
        /// DriftTubeSettings is.
        /// </summary>
        string[] IEnergyFilter.SupportedApertures { get => SupportedApertures.ToArray(); }
        protected abstract IEnumerable<EnergyFilterMode> SupportedModes { get; }
        EnergyFilterMode[] IEnergyFilter.SupportedModes { get => SupportedModes.ToArray(); }
        protected abstract EnergyFilterType Type { get; }
        EnergyFilterType IEnergyFilter.Type { get => Type; }
        /// <summary>
        /// The out form calls the range getter once and splits it, so min and max come from one
        /// reading; a range of 0 to 50 gives min 0 and max 50.
        /// </summary>
        void IEnergyFilter.GetHighTensionOffsetRange(out double min, out double max)
        {
            var range = GetHighTensionOffsetRange();
            min = range.Minimum;
            max = range.Maximum;
        }
        /// <summary>
        /// Same split for the slit width range: one call, then Minimum and Maximum.
        /// </summary>
        void IEnergyFilter.GetSlitWidthRange(out double min, out double max)
        {
            var range = GetSlitWidthRange();
            min = range.Minimum;
            max = range.Maximum;
        }
    }

    /// <summary>
    /// Read-only gauge state: pressure, its trip interval and separate overflow and underflow
    /// flags, all forwarded to the subclass.
    /// </summary>
    public abstract class GaugeBase<TIom> : IomModelBase<TIom>, IGauge where TIom : class
    {
        protected GaugeBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomGauge) : base(disposeStack, platformAccess, instrument, iomGauge) { }
        protected TIom IOMGauge => Iom;
        protected abstract bool IsOverflow { get; }
        bool IGauge.IsOverflow { get => IsOverflow; }
        protected abstract bool IsUnderflow { get; }
        bool IGauge.IsUnderflow { get => IsUnderflow; }
        protected abstract string Name { get; }
        string IGauge.Name { get => Name; }
        protected abstract double Pressure { get; }
        double IGauge.Pressure { get => Pressure; }
        protected abstract GaugeState State { get; }
        GaugeState IGauge.State { get => State; }
        protected abstract TripInterval TripInterval { get; }
        TripInterval IGauge.TripInterval { get => TripInterval; }
    }

    public abstract class IlluminationBase<TIom1, TIom2> : IomModelBase<TIom1>, IIllumination where TIom1 : class where TIom2 : class
    {
        /// <summary>
        /// Two IOM objects: the column one goes to the base and is read as IOMColumn, the optics
        /// one is kept in IOMOptics.
        /// </summary>
        protected IlluminationBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom1 iomColumn, TIom2 iomOptics) : base(disposeStack, platformAccess, instrument, iomColumn)
        {
            IOMOptics = iomOptics;
        }
        protected TIom1 IOMColumn => Iom;
        protected TIom2 IOMOptics { get; }
        /// <summary>
        /// Member types differ (Vector, SizeF, PointD, double) and each is passed through without
        /// conversion in either direction.
        /// </summary>
        protected abstract Vector AlignGunShift { get; set; }
        Vector IIllumination.AlignGunShift { get => AlignGunShift; set => AlignGunShift = value; }
        protected abstract Vector AlignGunTilt { get; set; }
        Vector IIllumination.AlignGunTilt { get => AlignGunTilt; set => AlignGunTilt = value; }
        protected abstract SizeF BeamAlignmentShift { get; set; }
        SizeF IIllumination.BeamAlignmentShift { get => BeamAlignmentShift; set => BeamAlignmentShift = value; }
        protected abstract SizeF BeamAlignmentTilt { get; set; }
        SizeF IIllumination.BeamAlignmentTilt { get => BeamAlignmentTilt; set => BeamAlignmentTilt = value; }
        protected abstract double BeamConvergence { get; set; }
        double IIllumination.BeamConvergence { get => BeamConvergence; set => BeamConvergence = value; }
        protected abstract RangeData<double> BeamConvergenceRange { get; }
        RangeData<double> IIllumination.BeamConvergenceRange { get => BeamConvergenceRange; }
        protected abstract SizeF BeamDeflectionPerpendicularCorrection { get; set; }
        SizeF IIllumination.BeamDeflectionPerpendicularCorrection { get => BeamDeflectionPerpendicularCorrection; set => BeamDeflectionPerpendicularCorrection = value; }
        protected abstract SizeF BeamLowerCorrection { get; set; }
        SizeF IIllumination.BeamLowerCorrection { get => BeamLowerCorrection; set => BeamLowerCorrection = value; }
        protected abstract SizeF BeamShift { get; set; }
        SizeF IIllumination.BeamShift { get => BeamShift; set => BeamShift = value; }
        protected abstract SizeF BeamShiftPivotPoint { get; set; }
        SizeF IIllumination.BeamShiftPivotPoint { get => BeamShiftPivotPoint; set => BeamShiftPivotPoint = value; }
        protected abstract SizeF BeamTiltPivotPoint { get; set; }
        SizeF IIllumination.BeamTiltPivotPoint { get => BeamTiltPivotPoint; set => BeamTiltPivotPoint = value; }
        protected abstract C2CrossoverMode C2Crossover { get; set; }
        C2CrossoverMode IIllumination.C2Crossover { get => C2Crossover; set => C2Crossover = value; }
        protected abstract double C2LensPercentage { get; }
        double IIllumination.C2LensPercentage { get => C2LensPercentage; }
        protected abstract double C3ImageDistParallel { get; }
        double IIllumination.C3ImageDistParallel { get => C3ImageDistParallel; }
        protected abstract double C3ImageDistParallelOffset { get; set; }
        double IIllumination.C3ImageDistParallelOffset { get => C3ImageDistParallelOffset; set => C3ImageDistParallelOffset = value; }
        protected abstract double C3LensPercentage { get; }
        double IIllumination.C3LensPercentage { get => C3LensPercentage; }
        protected abstract void ChangeStemIntensity(double intensityChange);
        void IIllumination.ChangeStemIntensity(double intensityChange) => ChangeStemIntensity(intensityChange);
        protected abstract double CondenserCalibration { get; }
        double IIllumination.CondenserCalibration { get => CondenserCalibration; }
        protected abstract CondenserMode CondenserMode { get; set; }
        CondenserMode IIllumination.CondenserMode { get => CondenserMode; set => CondenserMode = value; }
        protected abstract PointD CondenserStigmator { get; set; }
        PointD IIllumination.CondenserStigmator { get => CondenserStigmator; set => CondenserStigmator = value; }
        protected abstract CondenserSubMode CondenserSubMode { get; set; }
        CondenserSubMode IIllumination.CondenserSubMode { get => CondenserSubMode; set => CondenserSubMode = value; }
        protected abstract string GetApertureName(ApertureMechanismId id);
        string IIllumination.GetApertureName(ApertureMechanismId id) => GetApertureName(id);
        protected abstract double GetApertureSize(ApertureMechanismId id);
        double IIllumination.GetApertureSize(ApertureMechanismId id) => GetApertureSize(id);
        protected abstract RangeData<int> GetSpotSizeRange();
        RangeData<int> IIllumination.GetSpotSizeRange() => GetSpotSizeRange();
        /// <summary>
        /// GetStemDeFocus and SetStemDeFocus each have an overload naming the focus mechanism; the
        /// forms without one leave that choice to the subclass.
        /// </summary>
        protected abstract double GetStemDeFocus();
        double IIllumination.GetStemDeFocus() => GetStemDeFocus();
        protected abstract double GetStemDeFocus(StemFocusMechanism mechanism);
        double IIllumination.GetStemDeFocus(StemFocusMechanism mechanism) => GetStemDeFocus(mechanism);
        protected abstract double GetStemFocus();
        double IIllumination.GetStemFocus() => GetStemFocus();
        protected abstract PointD GunStigmator { get; set; }
        PointD IIllumination.GunStigmator { get => GunStigmator; set => GunStigmator = value; }
        protected abstract Vector GunTiltPivotPoint { get; set; }
        Vector IIllumination.GunTiltPivotPoint { get => GunTiltPivotPoint; set => GunTiltPivotPoint = value; }
        protected abstract bool HasCondenserStigmator { get; }
        bool IIllumination.HasCondenserStigmator { get => HasCondenserStigmator; }
        protected abstract bool HasGunStigmator { get; }
        bool IIllumination.HasGunStigmator { get => HasGunStigmator; }
        protected abstract double IlluminatedAreaDiameter { get; set; }
        double IIllumination.IlluminatedAreaDiameter { get => IlluminatedAreaDiameter; set => IlluminatedAreaDiameter = value; }
        protected abstract double IlluminatedAreaDiameterMax { get; }
        double IIllumination.IlluminatedAreaDiameterMax { get => IlluminatedAreaDiameterMax; }
        protected abstract double IlluminatedAreaDiameterMin { get; }
        double IIllumination.IlluminatedAreaDiameterMin { get => IlluminatedAreaDiameterMin; }
        protected abstract IlluminationMode IlluminationMode { get; set; }
        IlluminationMode IIllumination.IlluminationMode { get => IlluminationMode; set => IlluminationMode = value; }
        protected abstract double Intensity { get; set; }
        double IIllumination.Intensity { get => Intensity; set => Intensity = value; }
        protected abstract double IntensityDeFocus { get; set; }
        double IIllumination.IntensityDeFocus { get => IntensityDeFocus; set => IntensityDeFocus = value; }
        protected abstract double IntensityFocus { get; set; }
        double IIllumination.IntensityFocus { get => IntensityFocus; set => IntensityFocus = value; }
        protected abstract double IntensityForMinimalProbe { get; }
        double IIllumination.IntensityForMinimalProbe { get => IntensityForMinimalProbe; }
        protected abstract double IntensityListValue { get; set; }
        double IIllumination.IntensityListValue { get => IntensityListValue; set => IntensityListValue = value; }
        protected abstract bool IsIntensityDeFocusAvailable { get; }
        bool IIllumination.IsIntensityDeFocusAvailable { get => IsIntensityDeFocusAvailable; }
        protected abstract bool IsIntensityFocusAvailable { get; }
        bool IIllumination.IsIntensityFocusAvailable { get => IsIntensityFocusAvailable; }
        protected abstract bool IsIntensityZoomAllowed { get; }
        bool IIllumination.IsIntensityZoomAllowed { get => IsIntensityZoomAllowed; }
        protected abstract bool IsIntensityZoomEnabled { get; set; }
        bool IIllumination.IsIntensityZoomEnabled { get => IsIntensityZoomEnabled; set => IsIntensityZoomEnabled = value; }
        protected abstract double MiniCondenser { get; set; }
        double IIllumination.MiniCondenser { get => MiniCondenser; set => MiniCondenser = value; }
        protected abstract ProbeMode ProbeMode { get; set; }
        ProbeMode IIllumination.ProbeMode { get => ProbeMode; set => ProbeMode = value; }
        protected abstract void SetStemDeFocus(double value);
        void IIllumination.SetStemDeFocus(double value) => SetStemDeFocus(value);
        protected abstract void SetStemDeFocus(double value, StemFocusMechanism mechanism);
        void IIllumination.SetStemDeFocus(double value, StemFocusMechanism mechanism) => SetStemDeFocus(value, mechanism);
        protected abstract void SetStemFocus(double value);
        void IIllumination.SetStemFocus(double value) => SetStemFocus(value);
        protected abstract Vector SpotList { get; set; }
        Vector IIllumination.SpotList { get => SpotList; set => SpotList = value; }
        /// <summary>
        /// Index properties are uint, so a negative index cannot be passed through the interface.
        /// </summary>
        protected abstract uint SpotSizeIndex { get; set; }
        uint IIllumination.SpotSizeIndex { get => SpotSizeIndex; set => SpotSizeIndex = value; }
        protected abstract StemFocusMechanism StemFocusStrategy { get; set; }
        StemFocusMechanism IIllumination.StemFocusStrategy { get => StemFocusStrategy; set => StemFocusStrategy = value; }
        protected abstract double StemIntensity { get; set; }
        double IIllumination.StemIntensity { get => StemIntensity; set => StemIntensity = value; }
        protected abstract double StemMagnification { get; set; }
        double IIllumination.StemMagnification { get => StemMagnification; set => StemMagnification = value; }
        protected abstract uint StemMagnificationIndex { get; set; }
        uint IIllumination.StemMagnificationIndex { get => StemMagnificationIndex; set => StemMagnificationIndex = value; }
    }

    public abstract class IntegratedVibrationIsolationSystemBase<TIom> : IomModelBase<TIom>, IIntegratedVibrationIsolationSystem where TIom : class
    {
        /// <summary>
        /// Takes the full constructor; the platform access given here is what RaiseStateChanged
        /// posts through.
        /// </summary>
        protected IntegratedVibrationIsolationSystemBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomIntegratedVibrationIsolationSystem) : base(disposeStack, platformAccess, instrument, iomIntegratedVibrationIsolationSystem) { }
        protected TIom IOMIntegratedVibrationIsolationSystem => Iom;
        protected abstract IvisState State { get; }
        IvisState IIntegratedVibrationIsolationSystem.State { get => State; }
        /// <summary>
        /// Private event, reachable from outside only through the interface's add and remove.
        /// </summary>
        private event Action<IvisState> StateChanged;
        event Action<IvisState> IIntegratedVibrationIsolationSystem.StateChanged { add => StateChanged += value; remove => StateChanged -= value; }
        /// <summary>
        /// The invocation is posted to PlatformAccess.EventDispatcher, and the handler list is read
        /// when the posted action runs, so a handler removed before then is not called;
        /// PlatformAccess must not be null, or raising throws NullReferenceException.
        /// </summary>
        protected void RaiseStateChanged(IvisState state) => PlatformAccess.EventDispatcher.Post(() => StateChanged?.Invoke(state));
    }

    /// <summary>
    /// Implements IIomAutoLoader for commands and state and IIomAutoLoaderEvents for events on one
    /// object.
    /// </summary>
    public abstract class IomAutoLoaderBase<TIom> : IomModelBase<TIom>, IIomAutoLoader, IIomAutoLoaderEvents where TIom : class
    {
        protected IomAutoLoaderBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomAutoLoader) : base(disposeStack, platformAccess, instrument, iomAutoLoader) { }
        protected TIom IOMAutoLoader => Iom;
        /// <summary>
        /// Slot members take an index whose valid range is left to the subclass;
        /// NumberOfCassetteSlots gives the count.
        /// </summary>
        protected abstract string GetSlotDescription(int index);
        string IIomAutoLoader.GetSlotDescription(int index) => GetSlotDescription(index);
        protected abstract Rendario.Applications.Common.Omp.Interface.AutoloaderCassetteSlotState GetSlotState(int index);
        Rendario.Applications.Common.Omp.Interface.AutoloaderCassetteSlotState IIomAutoLoader.GetSlotState(int index) => GetSlotState(index);
        protected abstract void Initialize();
        void IIomAutoLoader.Initialize() => Initialize();
        protected abstract bool IsCassetteInDocker { get; }
        bool IIomAutoLoader.IsCassetteInDocker { get => IsCassetteInDocker; }
        protected abstract bool IsInitializeAvailable { get; }
        bool IIomAutoLoader.IsInitializeAvailable { get => IsInitializeAvailable; }
        protected abstract bool IsLoadingAvailable(int index);
        bool IIomAutoLoader.IsLoadingAvailable(int index) => IsLoadingAvailable(index);
        protected abstract void LoadCartridge(int index);
        void IIomAutoLoader.LoadCartridge(int index) => LoadCartridge(index);
        protected abstract int NumberOfCassetteSlots { get; }
        int IIomAutoLoader.NumberOfCassetteSlots { get => NumberOfCassetteSlots; }
        protected abstract int StageCartridgeOriginSlot { get; }
        int IIomAutoLoader.StageCartridgeOriginSlot { get => StageCartridgeOriginSlot; }
        protected abstract Rendario.Applications.Common.Omp.Interface.AutoloaderState State { get; }
        Rendario.Applications.Common.Omp.Interface.AutoloaderState IIomAutoLoader.State { get => State; }
        protected abstract void UnloadCartridge();
        void IIomAutoLoader.UnloadCartridge() => UnloadCartridge();
        /// <summary>
        /// Settable through the interface in both directions; RaiseVacuumTurboChanged reports
        /// changes of this flag.
        /// </summary>
        protected abstract bool VacuumTurboAutoOff { set; get; }
        bool IIomAutoLoader.VacuumTurboAutoOff { set => VacuumTurboAutoOff = value; get => VacuumTurboAutoOff; }
        protected abstract double VibrationLevel { get; }
        double IIomAutoLoader.VibrationLevel { get => VibrationLevel; }
        /// <summary>
        /// Four private events, one per kind of change; only the Raise methods below invoke them.
        /// </summary>
        private event Action<AutoloaderState> StateChanged;
        private event Action<AutoLoaderStatusDetail> ProgressUpdate;
        private event Action<bool> CassetteInDockerChanged;
        private event Action<bool> VacuumTurboChanged;

        event Action<AutoloaderState> IIomAutoLoaderEvents.StateChanged { add => StateChanged += value; remove => StateChanged -= value; }
        event Action<AutoLoaderStatusDetail> IIomAutoLoaderEvents.ProgressUpdate { add => ProgressUpdate += value; remove => ProgressUpdate -= value; }
        event Action<bool> IIomAutoLoaderEvents.CassetteInDockerChanged { add => CassetteInDockerChanged += value; remove => CassetteInDockerChanged -= value; }
        event Action<bool> IIomAutoLoaderEvents.VacuumTurboChanged { add => VacuumTurboChanged += value; remove => VacuumTurboChanged -= value; }

        /// <summary>
        /// Events returns this same object, so subscribing through Events reaches the private
        /// events the Raise methods invoke.
        /// </summary>
        IIomAutoLoaderEvents IIomAutoLoader.Events => this;

        // Raised on the event thread, so the server thread that reports the change is not held up by handlers.
        protected void RaiseStateChanged(AutoloaderState state) => PlatformAccess.EventDispatcher.Post(() => StateChanged?.Invoke(state));
        /// <summary>
        /// Each Raise captures its argument in the posted lambda, so handlers get the value passed
        /// to Raise even when the state has moved on by the time the action runs.
        /// </summary>
        protected void RaiseProgressUpdate(AutoLoaderStatusDetail statusDetail) => PlatformAccess.EventDispatcher.Post(() => ProgressUpdate?.Invoke(statusDetail));
        protected void RaiseCassetteInDockerChanged(bool isPresent) => PlatformAccess.EventDispatcher.Post(() => CassetteInDockerChanged?.Invoke(isPresent));
        protected void RaiseVacuumTurboChanged(bool isTurboAutoOff) => PlatformAccess.EventDispatcher.Post(() => VacuumTurboChanged?.Invoke(isTurboAutoOff));
    }

    public abstract class MonochromatorBase<TIom> : IomModelBase<TIom>, IMonochromator where TIom : class
    {
        /// <summary>
        /// Same layout as the vibration isolation base: one state property and one posted
        /// StateChanged event, which needs a non-null platform access.
        /// </summary>
        protected MonochromatorBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomMonochromator) : base(disposeStack, platformAccess, instrument, iomMonochromator) { }
        protected TIom IOMMonochromator => Iom;
        protected abstract MonochromatorState State { get; }
        MonochromatorState IMonochromator.State { get => State; }
        private event Action<MonochromatorState> StateChanged;
        event Action<MonochromatorState> IMonochromator.StateChanged { add => StateChanged += value; remove => StateChanged -= value; }
        protected void RaiseStateChanged(MonochromatorState state) => PlatformAccess.EventDispatcher.Post(() => StateChanged?.Invoke(state));
    }

    public abstract class OpticsBase<TIom1, TIom2> : IomModelBase<TIom1>, IOptics where TIom1 : class where TIom2 : class
    {
        /// <summary>
        /// Takes instrument before platform access, the reverse of the base constructor, and swaps
        /// them when passing them on; the energy filter IOM object is kept as a plain object.
        /// </summary>
        protected OpticsBase(IDisposeStack disposeStack, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, IPlatformAccess platformAccess, TIom1 iomColumn, TIom2 iomOptics, object iomEnergyFilter) : base(disposeStack, platformAccess, instrument, iomColumn)
        {
            IOMOptics = iomOptics;
            IOMEnergyFilter = iomEnergyFilter;
        }
        protected TIom1 IOMColumn => Iom;
        /// <summary>
        /// Typed object, so a subclass must cast it before using it.
        /// </summary>
        protected object IOMEnergyFilter { get; }
        protected TIom2 IOMOptics { get; }
        protected abstract IAberrationFreeImageBeamShift AberrationFreeImageBeamShift { get; }
        IAberrationFreeImageBeamShift IOptics.AberrationFreeImageBeamShift { get => AberrationFreeImageBeamShift; }
        protected abstract bool AreCondenserDcDeflectorAlignmentsAvailable { get; }
        bool IOptics.AreCondenserDcDeflectorAlignmentsAvailable { get => AreCondenserDcDeflectorAlignmentsAvailable; }
        protected abstract bool AutoNormalizeEnabled { get; set; }
        bool IOptics.AutoNormalizeEnabled { get => AutoNormalizeEnabled; set => AutoNormalizeEnabled = value; }
        protected abstract IBeamAcDeflectorAlignments BeamAcDeflectorAlignments { get; }
        IBeamAcDeflectorAlignments IOptics.BeamAcDeflectorAlignments { get => BeamAcDeflectorAlignments; }
        protected abstract void BlankBeam();
        void IOptics.BlankBeam() => BlankBeam();
        protected abstract double C3ImageDistanceParallelOffset { get; set; }
        double IOptics.C3ImageDistanceParallelOffset { get => C3ImageDistanceParallelOffset; set => C3ImageDistanceParallelOffset = value; }
        protected abstract ICondenserDcDeflectorAlignments CondenserDcDeflectorAlignments { get; }
        ICondenserDcDeflectorAlignments IOptics.CondenserDcDeflectorAlignments { get => CondenserDcDeflectorAlignments; }
        protected abstract bool DeactivateDoseProtector(ICameraDetector doseSensitiveCamera);
        bool IOptics.DeactivateDoseProtector(ICameraDetector doseSensitiveCamera) => DeactivateDoseProtector(doseSensitiveCamera);
        protected abstract IDistortionCorrection DistortionCorrection { get; }
        IDistortionCorrection IOptics.DistortionCorrection { get => DistortionCorrection; }
        /// <summary>
        /// EnergyFilter, Illumination, Projection and ProbeCorrector hand out the sub-models the
        /// subclass supplies.
        /// </summary>
        protected abstract IEnergyFilter EnergyFilter { get; }
        IEnergyFilter IOptics.EnergyFilter { get => EnergyFilter; }
        protected abstract string GetAlignmentsFolder();
        string IOptics.GetAlignmentsFolder() => GetAlignmentsFolder();
        protected abstract ITransformationMatrix2D GetImageShiftToBeamShiftConversionMatrix();
        ITransformationMatrix2D IOptics.GetImageShiftToBeamShiftConversionMatrix() => GetImageShiftToBeamShiftConversionMatrix();
        protected abstract IIllumination Illumination { get; }
        IIllumination IOptics.Illumination { get => Illumination; }
        protected abstract double IntensityPreset { get; set; }
        double IOptics.IntensityPreset { get => IntensityPreset; set => IntensityPreset = value; }
        protected abstract bool IsBeamBlanked();
        bool IOptics.IsBeamBlanked() => IsBeamBlanked();
        protected abstract void LoadAlignmentsFromFile(string fileName);
        void IOptics.LoadAlignmentsFromFile(string fileName) => LoadAlignmentsFromFile(fileName);
        protected abstract void NormalizeLenses(Lenses lenses);
        void IOptics.NormalizeLenses(Lenses lenses) => NormalizeLenses(lenses);
        protected abstract IProbeCorrector ProbeCorrector { get; }
        IProbeCorrector IOptics.ProbeCorrector { get => ProbeCorrector; }
        protected abstract IProjection Projection { get; }
        IProjection IOptics.Projection { get => Projection; }
        protected abstract void SaveAlignments();
        void IOptics.SaveAlignments() => SaveAlignments();
        /// <summary>
        /// SaveAlignmentsToFile returns a Uri for the named file, while SaveAlignments takes no
        /// name and returns nothing.
        /// </summary>
        protected abstract Uri SaveAlignmentsToFile(string fileName);
        Uri IOptics.SaveAlignmentsToFile(string fileName) => SaveAlignmentsToFile(fileName);
        protected abstract double SphericalAberrationCoefficient { get; }
        double IOptics.SphericalAberrationCoefficient { get => SphericalAberrationCoefficient; }
        protected abstract void UnBlankBeam();
        void IOptics.UnBlankBeam() => UnBlankBeam();
    }

    public abstract class ProjectionBase<TIom1, TIom2> : IomModelBase<TIom1>, IProjection where TIom1 : class where TIom2 : class
    {
        /// <summary>
        /// Same two-IOM layout as IlluminationBase: the column object is wrapped, the optics object
        /// kept beside it.
        /// </summary>
        protected ProjectionBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom1 iomColumn, TIom2 iomOptics) : base(disposeStack, platformAccess, instrument, iomColumn)
        {
            IOMOptics = iomOptics;
        }
        protected TIom1 IOMColumn => Iom;
        protected TIom2 IOMOptics { get; }
        protected abstract IProjectionAlignments Alignments { get; }
        IProjectionAlignments IProjection.Alignments { get => Alignments; }
        protected abstract double CameraLength { get; }
        double IProjection.CameraLength { get => CameraLength; }
        protected abstract uint CameraLengthIndex { get; set; }
        uint IProjection.CameraLengthIndex { get => CameraLengthIndex; set => CameraLengthIndex = value; }
        protected abstract IEnumerable<ICameraLength> CameraLengths { get; }
        IEnumerable<ICameraLength> IProjection.CameraLengths { get => CameraLengths; }
        protected abstract void ChangeStemFocus(double deFocusChange);
        void IProjection.ChangeStemFocus(double deFocusChange) => ChangeStemFocus(deFocusChange);
        protected abstract double DeFocus { get; set; }
        double IProjection.DeFocus { get => DeFocus; set => DeFocus = value; }
        protected abstract SizeF DiffractionShift { get; set; }
        SizeF IProjection.DiffractionShift { get => DiffractionShift; set => DiffractionShift = value; }
        protected abstract SizeF DiffractionStigmator { get; set; }
        SizeF IProjection.DiffractionStigmator { get => DiffractionStigmator; set => DiffractionStigmator = value; }
        protected abstract double Focus { get; set; }
        double IProjection.Focus { get => Focus; set => Focus = value; }
        /// <summary>
        /// A null probeMode is passed through to the subclass as it is; the CameraLengths property
        /// is a separate member.
        /// </summary>
        protected abstract IEnumerable<ICameraLength> GetCameraLengths(Rendario.SharedObjects.ProbeMode? probeMode);
        IEnumerable<ICameraLength> IProjection.GetCameraLengths(Rendario.SharedObjects.ProbeMode? probeMode) => GetCameraLengths(probeMode);
        /// <summary>
        /// Magnifications come back in a read-only dictionary keyed by uint.
        /// </summary>
        protected abstract IReadOnlyDictionary<uint, IMagnification> GetTemMagnifications(ObjectiveLensMode objectiveLensMode);
        IReadOnlyDictionary<uint, IMagnification> IProjection.GetTemMagnifications(ObjectiveLensMode objectiveLensMode) => GetTemMagnifications(objectiveLensMode);
        protected abstract SizeF ImageBeamShift { get; set; }
        SizeF IProjection.ImageBeamShift { get => ImageBeamShift; set => ImageBeamShift = value; }
        protected abstract SizeF ImageShift { get; set; }
        SizeF IProjection.ImageShift { get => ImageShift; set => ImageShift = value; }
        protected abstract bool IsObjectiveDeFocusAvailable { get; }
        bool IProjection.IsObjectiveDeFocusAvailable { get => IsObjectiveDeFocusAvailable; }
        protected abstract bool IsObjectiveFocusAvailable { get; }
        bool IProjection.IsObjectiveFocusAvailable { get => IsObjectiveFocusAvailable; }
        protected abstract double Magnification { get; set; }
        double IProjection.Magnification { get => Magnification; set => Magnification = value; }
        protected abstract uint MagnificationIndex { get; set; }
        uint IProjection.MagnificationIndex { get => MagnificationIndex; set => MagnificationIndex = value; }
        protected abstract MagnificationSeries MagnificationSeries { get; set; }
        MagnificationSeries IProjection.MagnificationSeries { get => MagnificationSeries; set => MagnificationSeries = value; }
        protected abstract ProjectionMode Mode { get; set; }
        ProjectionMode IProjection.Mode { get => Mode; set => Mode = value; }
        protected abstract double ObjectiveDeFocus { get; set; }
        double IProjection.ObjectiveDeFocus { get => ObjectiveDeFocus; set => ObjectiveDeFocus = value; }
        protected abstract double ObjectiveExcitation { get; }
        double IProjection.ObjectiveExcitation { get => ObjectiveExcitation; }
        protected abstract double ObjectiveFocus { get; set; }
        double IProjection.ObjectiveFocus { get => ObjectiveFocus; set => ObjectiveFocus = value; }
        protected abstract SizeF ObjectiveStigmator { get; set; }
        SizeF IProjection.ObjectiveStigmator { get => ObjectiveStigmator; set => ObjectiveStigmator = value; }
        protected abstract OpticalMode OpticalMode { get; }
        OpticalMode IProjection.OpticalMode { get => OpticalMode; }
        protected abstract OpticalSubMode OpticalSubMode { get; }
        OpticalSubMode IProjection.OpticalSubMode { get => OpticalSubMode; }
        protected abstract double StemFocus { get; set; }
        double IProjection.StemFocus { get => StemFocus; set => StemFocus = value; }
        /// <summary>
        /// Two private events, raised only through the posting Raise methods below.
        /// </summary>
        private event EventHandler MagnificationChanged;
        private event EventHandler FullScanFieldOfViewChanged;
        event EventHandler IProjection.MagnificationChanged { add => MagnificationChanged += value; remove => MagnificationChanged -= value; }
        event EventHandler IProjection.FullScanFieldOfViewChanged { add => FullScanFieldOfViewChanged += value; remove => FullScanFieldOfViewChanged -= value; }
        /// <summary>
        /// Handlers get this model as sender and EventArgs.Empty; as with every posting Raise here,
        /// PlatformAccess must not be null.
        /// </summary>
        protected void RaiseMagnificationChanged() => PlatformAccess.EventDispatcher.Post(() => MagnificationChanged?.Invoke(this, System.EventArgs.Empty));
        protected void RaiseFullScanFieldOfViewChanged() => PlatformAccess.EventDispatcher.Post(() => FullScanFieldOfViewChanged?.Invoke(this, System.EventArgs.Empty));
    }

    /// <summary>
    /// Screen model: the measuring method and the current property are forwarded separately, and
    /// the screen position is changed only through SetScreenPosition.
    /// </summary>
    public abstract class ScreenBase<TIom> : IomModelBase<TIom>, IScreen where TIom : class
    {
        protected ScreenBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomScreen) : base(disposeStack, platformAccess, instrument, iomScreen) { }
        protected TIom IOMScreen => Iom;
        protected abstract double MeasureScreenCurrent();
        double IScreen.MeasureScreenCurrent() => MeasureScreenCurrent();
        protected abstract double ScreenCurrent { get; }
        double IScreen.ScreenCurrent { get => ScreenCurrent; }
        protected abstract ScreenPosition ScreenPosition { get; }
        ScreenPosition IScreen.ScreenPosition { get => ScreenPosition; }
        protected abstract void SetScreenPosition(ScreenPosition pos);
        void IScreen.SetScreenPosition(ScreenPosition pos) => SetScreenPosition(pos);
        protected abstract SmallScreenPosition SmallScreenPosition { get; }
        SmallScreenPosition IScreen.SmallScreenPosition { get => SmallScreenPosition; }
    }

    public abstract class SourceBase<TIom> : IomModelBase<TIom>, ISource where TIom : class
    {
        /// <summary>
        /// High-voltage source model: settable emission, conditioning and high voltage, read-only
        /// measurements, and three posted events.
        /// </summary>
        protected SourceBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomSource) : base(disposeStack, platformAccess, instrument, iomSource) { }
        protected TIom IOMSource => Iom;
        protected abstract ConditioningState Conditioning { get; set; }
        ConditioningState ISource.Conditioning { get => Conditioning; set => Conditioning = value; }
        protected abstract bool Emission { get; set; }
        bool ISource.Emission { get => Emission; set => Emission = value; }
        protected abstract IFieldEmissionSource FieldEmissionSource { get; }
        IFieldEmissionSource ISource.FieldEmissionSource { get => FieldEmissionSource; }
        protected abstract double[] GetHighVoltageFixedFreeSteps();
        double[] ISource.GetHighVoltageFixedFreeSteps() => GetHighVoltageFixedFreeSteps();
        protected abstract double[] GetHighVoltageFixedValues();
        double[] ISource.GetHighVoltageFixedValues() => GetHighVoltageFixedValues();
        protected abstract RangeData<double> GetHighVoltageRange();
        RangeData<double> ISource.GetHighVoltageRange() => GetHighVoltageRange();
        /// <summary>
        /// HVState is the state value and HighVoltage the settable number; HighVoltageOn and
        /// HighVoltageOff are separate methods.
        /// </summary>
        protected abstract HighVoltageState HVState { get; }
        HighVoltageState ISource.HVState { get => HVState; }
        protected abstract double HighVoltage { get; set; }
        double ISource.HighVoltage { get => HighVoltage; set => HighVoltage = value; }
        protected abstract void HighVoltageOff();
        void ISource.HighVoltageOff() => HighVoltageOff();
        protected abstract void HighVoltageOn();
        void ISource.HighVoltageOn() => HighVoltageOn();
        protected abstract bool IsHTEnabled { get; }
        bool ISource.IsHTEnabled { get => IsHTEnabled; }
        protected abstract bool IsRecoveringFromFlashOver { get; }
        bool ISource.IsRecoveringFromFlashOver { get => IsRecoveringFromFlashOver; }
        protected abstract double LastMeasuredEmissionCurrent { get; }
        double ISource.LastMeasuredEmissionCurrent { get => LastMeasuredEmissionCurrent; }
        protected abstract double LastMeasuredHighVoltage { get; }
        double ISource.LastMeasuredHighVoltage { get => LastMeasuredHighVoltage; }
        protected abstract double MeasureHighVoltage();
        double ISource.MeasureHighVoltage() => MeasureHighVoltage();
        protected abstract IMonochromator Monochromator { get; }
        IMonochromator ISource.Monochromator { get => Monochromator; }
        protected abstract SourceType Type { get; }
        SourceType ISource.Type { get => Type; }
        /// <summary>
        /// Three private events without payload, raised through the Raise methods below with this
        /// model as sender.
        /// </summary>
        private event EventHandler HighVoltageChanged;
        private event EventHandler HighVoltageStateChanged;
        private event EventHandler RecoveringFromFlashOverChanged;
        event EventHandler ISource.HighVoltageChanged { add => HighVoltageChanged += value; remove => HighVoltageChanged -= value; }
        event EventHandler ISource.HighVoltageStateChanged { add => HighVoltageStateChanged += value; remove => HighVoltageStateChanged -= value; }
        event EventHandler ISource.RecoveringFromFlashOverChanged { add => RecoveringFromFlashOverChanged += value; remove => RecoveringFromFlashOverChanged -= value; }
        /// <summary>
        /// Posted like the other IOM-base events, so the handler list is read when the dispatcher
        /// runs the action.
        /// </summary>
        protected void RaiseHighVoltageChanged() => PlatformAccess.EventDispatcher.Post(() => HighVoltageChanged?.Invoke(this, System.EventArgs.Empty));
        protected void RaiseHighVoltageStateChanged() => PlatformAccess.EventDispatcher.Post(() => HighVoltageStateChanged?.Invoke(this, System.EventArgs.Empty));
        protected void RaiseRecoveringFromFlashOverChanged() => PlatformAccess.EventDispatcher.Post(() => RecoveringFromFlashOverChanged?.Invoke(this, System.EventArgs.Empty));
    }

    public abstract class StemDetectorSegmentBase<TIom> : IomModelBase<TIom>, IStemDetectorSegment where TIom : class
    {
        /// <summary>
        /// Short base constructor: no dispose stack, platform access or instrument reach this
        /// segment model.
        /// </summary>
        protected StemDetectorSegmentBase(TIom iomStemDetector, bool releaseSegment) : base(iomStemDetector)
        {
            // releaseSegment
        }
        protected TIom IOMStemDetectorSegment => Iom;
        protected abstract double Gain { get; set; }
        double IStemDetectorSegment.Gain { get => Gain; set => Gain = value; }
        protected abstract string Name { get; }
        string IStemDetectorSegment.Name { get => Name; }
        protected abstract double Offset { get; set; }
        double IStemDetectorSegment.Offset { get => Offset; set => Offset = value; }
    }

    public abstract class StemDetectorSegmentContextBase<TIom> : IomModelBase<TIom>, IStemDetectorSegmentContext where TIom : class
    {
        /// <summary>
        /// Short base constructor as well; enabling, disabling and the enabled flag are all left to
        /// the subclass.
        /// </summary>
        protected StemDetectorSegmentContextBase(TIom iomSegmentContext, bool releaseContext) : base(iomSegmentContext)
        {
            // releaseContext
        }
        protected TIom IOMSegmentContext => Iom;
        protected abstract void Disable();
        void IStemDetectorSegmentContext.Disable() => Disable();
        protected abstract void Enable();
        void IStemDetectorSegmentContext.Enable() => Enable();
        protected abstract bool IsEnabled { get; }
        bool IStemDetectorSegmentContext.IsEnabled { get => IsEnabled; }
        protected abstract string Name { get; }
        string IStemDetectorSegmentContext.Name { get => Name; }
    }

    public abstract class TemperatureControlBase<TIom> : IomModelBase<TIom>, ITemperatureControl where TIom : class
    {
        /// <summary>
        /// FillDewars returns an IFillDewars, which TemperatureControlFillDewarsBase below
        /// implements over the same kind of temperature-control IOM object.
        /// </summary>
        protected TemperatureControlBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomTemperatureControl) : base(disposeStack, platformAccess, instrument, iomTemperatureControl) { }
        protected TIom IOMTemperatureControl => Iom;
        protected abstract IFillDewars FillDewars { get; }
        IFillDewars ITemperatureControl.FillDewars { get => FillDewars; }
        protected abstract double GetRefrigerantLevel(RefrigerantLevels levelIndicator);
        double ITemperatureControl.GetRefrigerantLevel(RefrigerantLevels levelIndicator) => GetRefrigerantLevel(levelIndicator);
        protected abstract bool IsAvailable { get; }
        bool ITemperatureControl.IsAvailable { get => IsAvailable; }
        protected abstract bool IsDewarPresent(DewarId dewarId);
        bool ITemperatureControl.IsDewarPresent(DewarId dewarId) => IsDewarPresent(dewarId);
        protected abstract bool IsSystemAtNitrogenTemperature();
        bool ITemperatureControl.IsSystemAtNitrogenTemperature() => IsSystemAtNitrogenTemperature();
    }

    public abstract class TemperatureControlFillDewarsBase<TIom> : IomModelBase<TIom>, IFillDewars where TIom : class
    {
        /// <summary>
        /// Takes the temperature-control IOM object, as TemperatureControlBase does; Run, RunAsync
        /// and CancelWait are forwarded, and ThreadIsRunning and DewarsBusyFilling are read-only.
        /// </summary>
        protected TemperatureControlFillDewarsBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomTemperatureControl) : base(disposeStack, platformAccess, instrument, iomTemperatureControl) { }
        protected TIom IOMTemperatureControl => Iom;
        protected abstract void CancelWait();
        void IFillDewars.CancelWait() => CancelWait();
        protected abstract bool DewarsBusyFilling { get; }
        bool IFillDewars.DewarsBusyFilling { get => DewarsBusyFilling; }
        protected abstract bool IsAvailable { get; }
        bool IFillDewars.IsAvailable { get => IsAvailable; }
        protected abstract void Run();
        void IFillDewars.Run() => Run();
        protected abstract void RunAsync();
        void IFillDewars.RunAsync() => RunAsync();
        protected abstract bool ThreadIsRunning { get; }
        bool IFillDewars.ThreadIsRunning { get => ThreadIsRunning; }
    }

    public abstract class ColumnBase<TIom> : IomModelBase<TIom>, IColumn where TIom : class
    {
        /// <summary>
        /// Takes instrument before platform access, like OpticsBase; the energy filter IOM object
        /// is stored as a plain object.
        /// </summary>
        protected ColumnBase(IDisposeStack disposeStack, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, IPlatformAccess platformAccess, TIom iomColumn3, object iomEnergyFilter) : base(disposeStack, platformAccess, instrument, iomColumn3)
        {
            IOMEnergyFilter = iomEnergyFilter;
        }
        protected TIom IOMColumn => Iom;
        protected object IOMEnergyFilter { get; }
        protected abstract IEnumerable<IApertureMechanism> ApertureMechanisms { get; }
        /// <summary>
        /// Each read copies the subclass's sequence into a new List, which the caller may change
        /// without affecting the model.
        /// </summary>
        IList<IApertureMechanism> IColumn.ApertureMechanisms { get => ApertureMechanisms.ToList(); }
        protected abstract Rendario.Applications.Common.Omp.Interface.IBeamStopper BeamStopper { get; }
        Rendario.Applications.Common.Omp.Interface.IBeamStopper IColumn.BeamStopper { get => BeamStopper; }
        protected abstract SizeF FullScanFieldOfView { get; set; }
        SizeF IColumn.FullScanFieldOfView { get => FullScanFieldOfView; set => FullScanFieldOfView = value; }
        protected abstract Vector FullScanFieldOfViewAsVector { get; set; }
        Vector IColumn.FullScanFieldOfViewAsVector { get => FullScanFieldOfViewAsVector; set => FullScanFieldOfViewAsVector = value; }
        protected abstract FieldOfViewRange GetFullScanFieldOfViewRange(Rendario.SharedObjects.Optics optics);
        FieldOfViewRange IColumn.GetFullScanFieldOfViewRange(Rendario.SharedObjects.Optics optics) => GetFullScanFieldOfViewRange(optics);
        protected abstract FieldOfViewRange GetFullScanFieldOfViewRangeForCurrentMode();
        FieldOfViewRange IColumn.GetFullScanFieldOfViewRangeForCurrentMode() => GetFullScanFieldOfViewRangeForCurrentMode();
        protected abstract ColumnMode Mode { get; set; }
        ColumnMode IColumn.Mode { get => Mode; set => Mode = value; }
        protected abstract Rendario.Applications.Common.Omp.Interface.IOptics Optics { get; }
        Rendario.Applications.Common.Omp.Interface.IOptics IColumn.Optics { get => Optics; }
        protected abstract double ScanRotation { get; set; }
        double IColumn.ScanRotation { get => ScanRotation; set => ScanRotation = value; }
        protected abstract void SetMode(Rendario.SharedObjects.Optics optics);
        void IColumn.SetMode(Rendario.SharedObjects.Optics optics) => SetMode(optics);
        protected abstract bool ShutterOverrideOn { get; set; }
        bool IColumn.ShutterOverrideOn { get => ShutterOverrideOn; set => ShutterOverrideOn = value; }
        protected abstract ISource Source { get; }
        ISource IColumn.Source { get => Source; }
        protected abstract IStage Stage { get; }
        IStage IColumn.Stage { get => Stage; }
        /// <summary>
        /// Private event carrying the new ColumnMode in its EventArgs; RaiseColumnModeChanged
        /// captures the mode when called.
        /// </summary>
        private event EventHandler<EventArgs<Rendario.SharedObjects.ColumnMode>> ColumnModeChanged;
        event EventHandler<EventArgs<Rendario.SharedObjects.ColumnMode>> IColumn.ColumnModeChanged { add => ColumnModeChanged += value; remove => ColumnModeChanged -= value; }
        /// <summary>Raised on the event thread, so the server's event thread is not held up by handlers.</summary>
        protected void RaiseColumnModeChanged(Rendario.SharedObjects.ColumnMode mode) => PlatformAccess.EventDispatcher.Post(() => ColumnModeChanged?.Invoke(this, new EventArgs<Rendario.SharedObjects.ColumnMode>(mode)));
    }

    public abstract class CondenserDcDeflectorAlignmentsBase<TIom> : IomModelBase<TIom>, ICondenserDcDeflectorAlignments where TIom : class
    {
        /// <summary>
        /// Six settable IVector alignments, each forwarded one to one to the subclass.
        /// </summary>
        protected CondenserDcDeflectorAlignmentsBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument, TIom iomCondenserDcDeflectorAlignments) : base(disposeStack, platformAccess, instrument, iomCondenserDcDeflectorAlignments) { }
        protected TIom IOMCondenserDcDeflectorAlignments => Iom;
        protected abstract IVector LowerCorrection { get; set; }
        IVector ICondenserDcDeflectorAlignments.LowerCorrection { get => LowerCorrection; set => LowerCorrection = value; }
        protected abstract IVector Shift { get; set; }
        IVector ICondenserDcDeflectorAlignments.Shift { get => Shift; set => Shift = value; }
        protected abstract IVector ShiftPivotPoint { get; set; }
        IVector ICondenserDcDeflectorAlignments.ShiftPivotPoint { get => ShiftPivotPoint; set => ShiftPivotPoint = value; }
        protected abstract IVector Tilt { get; set; }
        IVector ICondenserDcDeflectorAlignments.Tilt { get => Tilt; set => Tilt = value; }
        protected abstract IVector TiltOffset { get; set; }
        IVector ICondenserDcDeflectorAlignments.TiltOffset { get => TiltOffset; set => TiltOffset = value; }
        protected abstract IVector TiltPivotPoint { get; set; }
        IVector ICondenserDcDeflectorAlignments.TiltPivotPoint { get => TiltPivotPoint; set => TiltPivotPoint = value; }
    }

    /// <summary>
    /// Fractionation settings over two IOM objects, the type limits and the recording format,
    /// without IomModelBase: it derives from CacheableModel and uses its parameterless constructor.
    /// </summary>
    public abstract class CapFractionationSettingsBase<TIOMDoseFractionTypeLimits, TIOMDoseFractionRecordingFormat> : CacheableModel, ICapFractionationSettings
        where TIOMDoseFractionTypeLimits : class
        where TIOMDoseFractionRecordingFormat : class
    {
        /// <summary>
        /// Whether Dispose releases the limits object; true unless the constructor is told
        /// otherwise.
        /// </summary>
        private bool ReleaseDoseFractionType { get; }
        protected TIOMDoseFractionTypeLimits IOMDoseFractionTypeLimits { get; }
        protected TIOMDoseFractionRecordingFormat IOMDoseFractionRecordingFormat { get; }

        protected CapFractionationSettingsBase(TIOMDoseFractionTypeLimits iomDoseFractionTypeLimits, TIOMDoseFractionRecordingFormat iomDoseFractionRecordingFormat, bool releaseDoseFractionType = true)
        {
            // The limits are absent for fractionation types that have none; members that need them throw.
            IOMDoseFractionTypeLimits = iomDoseFractionTypeLimits;
            // The recording format is required and goes through ThrowWhenNull, unlike the limits.
            IOMDoseFractionRecordingFormat = iomDoseFractionRecordingFormat.ThrowWhenNull(nameof(iomDoseFractionRecordingFormat));
            ReleaseDoseFractionType = releaseDoseFractionType;
        }

        protected abstract FractionationType Type { get; }
        protected abstract OutputFileFormat FileFormat { get; set; }
        protected abstract int FractionIncrementSize { get; }
        protected abstract int MaxNumberOfFractions { get; }
        protected abstract int NumberOfFrames { get; }
        protected abstract bool SaveCorrectedImages { get; set; }
        protected abstract bool SaveReferenceImages { get; set; }
        protected abstract OutputFileFormat[] SupportedFileFormats { get; }
        protected abstract bool SupportsCorrectionChoice { get; }
        protected abstract bool SupportsSavingReferenceImages { get; }

        /// <summary>
        /// Interface members are expression-bodied forwards, read-only except FileFormat and the
        /// two Save flags.
        /// </summary>
        FractionationType ICapFractionationSettings.Type => Type;
        OutputFileFormat ICapFractionationSettings.FileFormat { get => FileFormat; set => FileFormat = value; }
        int ICapFractionationSettings.FractionIncrementSize => FractionIncrementSize;
        int ICapFractionationSettings.MaxNumberOfFractions => MaxNumberOfFractions;
        int ICapFractionationSettings.NumberOfFrames => NumberOfFrames;
        bool ICapFractionationSettings.SaveCorrectedImages { get => SaveCorrectedImages; set => SaveCorrectedImages = value; }
        bool ICapFractionationSettings.SaveReferenceImages { get => SaveReferenceImages; set => SaveReferenceImages = value; }
        OutputFileFormat[] ICapFractionationSettings.SupportedFileFormats => SupportedFileFormats;
        bool ICapFractionationSettings.SupportsCorrectionChoice => SupportsCorrectionChoice;
        bool ICapFractionationSettings.SupportsSavingReferenceImages => SupportsSavingReferenceImages;

        protected override void Dispose(bool disposing)
        {
            // When IsDisposed is already true, nothing is released.
            if (IsDisposed) return;
            // Release happens only on an explicit Dispose (disposing true) with the flag set; the
            // limits may be null, hence the null-conditional call, and only the limits object is
            // released here.
            if (disposing && ReleaseDoseFractionType)
            {
                IOMDoseFractionTypeLimits?.ReleaseCOMInstance();
            }
            // The base runs after the release, whenever the IsDisposed check passes.
            base.Dispose(disposing);
        }
    }


    /// <summary>A task of the server: start, stop, abort and wait, on the IOM task it wraps.</summary>
    public abstract class ServerTaskBase<TIOMServerTask> : CacheableModel, IServerTask where TIOMServerTask : class
    {
        /// <summary>
        /// Set once in the constructor; no dispose stack is passed, so CacheableModel's
        /// parameterless constructor is used.
        /// </summary>
        protected ILogMessage Log { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected TIOMServerTask IOMServerTask { get; }
        private bool ReleaseTask { get; }

        protected ServerTaskBase(IPlatformAccess platformAccess, TIOMServerTask iomServerTask, bool releaseTask = true)
        {
            // Platform access and the IOM task both go through ThrowWhenNull before being stored.
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            IOMServerTask = iomServerTask.ThrowWhenNull(nameof(iomServerTask));
            // With the default true, Dispose calls ReleaseCOMInstance on the task; with false this
            // object leaves the task as it is.
            ReleaseTask = releaseTask;
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        /// <summary>
        /// Start, Abort and Wait belong to the subclass; the interface forwards below add nothing
        /// around them.
        /// </summary>
        protected abstract void Start();
        protected abstract void Abort();
        protected abstract void Wait();

        void IServerTask.Start() => Start();
        void IServerTask.Abort() => Abort();
        void IServerTask.Wait() => Wait();

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            // The task is released only when disposing with the flag set, and before base.Dispose
            // runs.
            if (disposing && ReleaseTask) IOMServerTask.ReleaseCOMInstance();
            base.Dispose(disposing);
        }
    }

    /// <summary>The settings of one acquisition on a camera, kept in the IOM context it wraps.</summary>
    public abstract class CameraContextBase<TIomCameraDetector, TIOMCameraContext> : CacheableModel, ICameraContext
        where TIomCameraDetector : class, IIomCameraDetector
        where TIOMCameraContext : class
    {
        protected ILogMessage Log { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected TIomCameraDetector IomCameraDetector { get; }
        protected TIOMCameraContext IOMCameraContext { get; }
        private bool ReleaseIOMCameraContext { get; }

        /// <summary>
        /// All three objects go through ThrowWhenNull; the detector is kept beside the context so
        /// subclasses can read both.
        /// </summary>
        protected CameraContextBase(IPlatformAccess platformAccess, TIomCameraDetector iomCameraDetector, TIOMCameraContext iomCameraContext, bool releaseIOMCameraContext = true)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            IomCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));
            IOMCameraContext = iomCameraContext.ThrowWhenNull(nameof(iomCameraContext));
            ReleaseIOMCameraContext = releaseIOMCameraContext;
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        protected abstract Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode AcquisitionMode { get; set; }
        protected abstract CorrectionMode CorrectionMode { get; set; }
        protected abstract double ExposureTime { get; set; }
        /// <summary>
        /// ExposureTimeRange, MaximumReadOutArea, Output, SupportedBinningModes and
        /// SupportedBinnings are read-only; the other properties can be set through ICameraContext.
        /// </summary>
        protected abstract RangeData<double> ExposureTimeRange { get; }
        protected abstract CameraReadoutArea FixedReadoutArea { get; set; }
        protected abstract Rectangle MaximumReadOutArea { get; }
        protected abstract IPipelineSource Output { get; }
        protected abstract IResolution PixelBinning { get; set; }
        protected abstract Rectangle ReadoutArea { get; set; }
        protected abstract BinningMode[] SupportedBinningModes { get; }
        protected abstract IResolution[] SupportedBinnings { get; }
        /// <summary>
        /// Revise's bool is passed back unchanged by ICameraContext.Revise.
        /// </summary>
        protected abstract bool Revise();

        Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode ICameraContext.AcquisitionMode { get => AcquisitionMode; set => AcquisitionMode = value; }
        CorrectionMode ICameraContext.CorrectionMode { get => CorrectionMode; set => CorrectionMode = value; }
        double ICameraContext.ExposureTime { get => ExposureTime; set => ExposureTime = value; }
        RangeData<double> ICameraContext.ExposureTimeRange => ExposureTimeRange;
        CameraReadoutArea ICameraContext.FixedReadoutArea { get => FixedReadoutArea; set => FixedReadoutArea = value; }
        Rectangle ICameraContext.MaximumReadOutArea => MaximumReadOutArea;
        IPipelineSource ICameraContext.Output => Output;
        IResolution ICameraContext.PixelBinning { get => PixelBinning; set => PixelBinning = value; }
        Rectangle ICameraContext.ReadoutArea { get => ReadoutArea; set => ReadoutArea = value; }
        BinningMode[] ICameraContext.SupportedBinningModes => SupportedBinningModes;
        IResolution[] ICameraContext.SupportedBinnings => SupportedBinnings;
        bool ICameraContext.Revise() => Revise();

        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            // The IOM context is released only on an explicit Dispose with the flag set; the
            // detector object is never released here.
            if (disposing && ReleaseIOMCameraContext) IOMCameraContext.ReleaseCOMInstance();
            base.Dispose(disposing);
        }
    }

    /// <summary>Creates the OMP detector for each IOM detector once and hands the same one out by name afterwards.</summary>
    public abstract class DetectorFactoryBase<TDetector> : CacheableModel, IDetectorFactory<TDetector> where TDetector : class
    {
        /// <summary>
        /// Cache of created detectors by name, guarded by locking the dictionary itself; the
        /// default string comparer makes names case-sensitive.
        /// </summary>
        private readonly Dictionary<string, TDetector> detectors = new Dictionary<string, TDetector>();

        protected ILogMessage Log { get; }
        protected IPlatformAccess PlatformAccess { get; }
        protected Rendario.Applications.Common.Omp.Interface.IInstrument Instrument { get; }

        /// <summary>
        /// Platform access and instrument are both required here, unlike in several IOM bases
        /// above.
        /// </summary>
        protected DetectorFactoryBase(IDisposeStack disposeStack, IPlatformAccess platformAccess, Rendario.Applications.Common.Omp.Interface.IInstrument instrument) : base(disposeStack)
        {
            PlatformAccess = platformAccess.ThrowWhenNull(nameof(platformAccess));
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        /// <summary>
        /// Receives the IOM detector as object; GetDetector and AddDetector are the cache helpers a
        /// subclass can use around it.
        /// </summary>
        protected abstract TDetector CreateDetector(object iomDetector);

        TDetector IDetectorFactory<TDetector>.CreateDetector(object iomDetector) => CreateDetector(iomDetector);

        protected TDetector GetDetector(string name)
        {
            // Returns null for an unknown name; a null name makes TryGetValue throw
            // ArgumentNullException.
            lock (detectors) return detectors.TryGetValue(name, out var detector) ? detector : null;
        }

        protected void AddDetector(string name, TDetector detector)
        {
            // The indexer adds or replaces, so a second detector under the same name overwrites
            // the first; Get and Add lock separately, so a miss followed by an add is two steps,
            // not one.
            lock (detectors) detectors[name] = detector;
        }
    }

    /// <summary>Brings acquisition parameters and a camera context in line with each other.</summary>
    public abstract class RevisorBase<TCameraAcqParams, TCameraContext> : IRevisor<TCameraAcqParams, TCameraContext>
        where TCameraAcqParams : class, ICameraAcqParams
        where TCameraContext : class, ICameraContext
    {
        protected ILogMessage Log { get; }

        protected RevisorBase()
        {
            // Not a CacheableModel and takes nothing: only the log is set up.
            Log = new LogMessage(Constants.LogOriginator, GetType());
        }

        /// <summary>Throws when the camera does not support the kind of fractionation asked for.</summary>
        protected virtual void VerifyFractionationType(IFractionating fractionating, IFractionationType fractionationType, string cameraType)
        {
            // A null fractionation type is always accepted, and fractionating is then not read.
            // Otherwise the type must implement one of the three interfaces whose matching
            // Supports flag is true; an object implementing several passes when any one matches.
            var supported = fractionationType == null
                            || fractionationType is IEquidistantFractionation && fractionating.SupportsEquidistantFractionation
                            || fractionationType is IVaridistantFractionation && fractionating.SupportsVaridistantFractionation
                            || fractionationType is IEerFractionation && fractionating.SupportsEerFractionation;
            // Example: a type whose class is named EerFractionation, on a camera with
            // SupportsEerFractionation false and cameraType "CamA", throws "EerFractionation is
            // not supported by CamA."; with cameraType null the " by ..." part is left out.
            if (!supported)
                throw new CameraAcqParamsException($"{fractionationType.GetType().Name} is not supported{(cameraType == null ? string.Empty : " by " + cameraType)}.");
        }

        /// <summary>
        /// ReviseParameters takes the continuous case as a flag, while single and continuous
        /// acquisition each have their own SetParametersAndReviseContext member.
        /// </summary>
        protected abstract void ReviseParameters(TCameraAcqParams acqParameters, TCameraContext context, bool isContinuousAcquisition);
        protected abstract void SetParametersAndReviseContextForContinuousAcquisition(TCameraAcqParams acqParameters, TCameraContext context);
        protected abstract void SetParametersAndReviseContextForSingleAcquisition(TCameraAcqParams acqParameters, TCameraContext context);

        void IRevisor<TCameraAcqParams, TCameraContext>.ReviseParameters(TCameraAcqParams acqParameters, TCameraContext context, bool isContinuousAcquisition) => ReviseParameters(acqParameters, context, isContinuousAcquisition);
        /// <summary>
        /// VerifyFractionationType is virtual rather than abstract, so the interface call reaches a
        /// subclass override when there is one and the check above otherwise.
        /// </summary>
        void IRevisor<TCameraAcqParams, TCameraContext>.VerifyFractionationType(IFractionating fractionating, IFractionationType fractionationType, string cameraType) => VerifyFractionationType(fractionating, fractionationType, cameraType);
        void IRevisor<TCameraAcqParams, TCameraContext>.SetParametersAndReviseContextForContinuousAcquisition(TCameraAcqParams acqParameters, TCameraContext context) => SetParametersAndReviseContextForContinuousAcquisition(acqParameters, context);
        void IRevisor<TCameraAcqParams, TCameraContext>.SetParametersAndReviseContextForSingleAcquisition(TCameraAcqParams acqParameters, TCameraContext context) => SetParametersAndReviseContextForSingleAcquisition(acqParameters, context);
    }
}
