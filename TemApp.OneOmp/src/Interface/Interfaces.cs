// The OMP interface layer: the interfaces the instrument code implements, with the members it implements and calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;
using Rendario.Imaging.gen.Pipeline;
using Rendario.SharedObjects;
using Rendario.Types;
using Rendario.Common.gen;
using IOM = IomEnergyFilterRCW;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>
    /// Narrows IRevisor to BioQuantum parameters. Because TCameraContext is contravariant, a
    /// revisor written for a general ICameraContext can be used where one for a more derived
    /// context is required. RootStoragePath is settable here, while the detector exposes it
    /// read-only.
    /// </summary>
    public interface IBioQuantumRevisor<in TCameraContext> : IRevisor<IBioQuantumAcqParams, TCameraContext> where TCameraContext : class, Rendario.Applications.Common.Omp.Interface.Interface.ICameraContext
    {
        string RootStoragePath { get; set; }
    }

    public interface IFlucamAvailabilityProvider
    {
        bool IsAvailable { get; }
    }

    public interface IAberrationFreeImageBeamShift
    {
        void Disable();
        void Enable();
        bool IsAllowed { get; }
        bool IsCalibrated { get; }
        bool IsEnabled { get; }
        /// <summary>
        /// The event argument is a bool, the type of IsEnabled. Enable and Disable return nothing,
        /// so IsAllowed, IsCalibrated and IsEnabled are the only state a caller can read back.
        /// </summary>
        event EventHandler<Rendario.EventArgs<bool>> IsEnabledChanged;
    }

    public interface IBeamStopper
    {
        void Insert();
        bool IsAvailable { get; }
        void Retract();
        BeamStopperState State { get; }
    }

    /// <summary>
    /// Combines the camera, fractionating and counting parameter sets. For these parameters,
    /// FractionatingUtil.NeededStorageSpace therefore takes its IFractionatingParams branch and
    /// multiplies by NumberOfFrames instead of counting a single frame.
    /// </summary>
    public interface IBioQuantumAcqParams : ICameraAcqParams, IFractionatingParams, ICountingParams
    {
        IBioQuantumCameraDetector BioQuantumCameraDetector { get; }
    }

    /// <summary>
    /// The detector is its own ICounting and IFractionating, in addition to the Counting and
    /// Fractionating properties every ICameraDetector has. GetAcquisitionResult takes no
    /// parameters, unlike AcquireImage, but returns the same RawImageResult.
    /// </summary>
    public interface IBioQuantumCameraDetector : ICameraDetector, ICounting, IFractionating
    {
        BioQuantumCameraDetectorType CameraType { get; }
        string FileNamePrefixForPreviewAcquisitions { get; }
        RawImageResult GetAcquisitionResult();
        bool NeedsCountsToElectronsCalibration { get; }
        string RootStoragePath { get; }
        IEnumerable<ImageFileFormat> SupportedFileFormats { get; }
        IEnumerable<int> SupportedSuperResolutionFactors { get; }
        bool SupportsTiffLzwFileFormat { get; }
    }

    /// <summary>
    /// FromSharedAcquisition and ToSharedAcquisition map between these parameters and the
    /// Acquisition settings shared with the application. OverwriteShutteringMode reads that
    /// Acquisition's pre-exposure times together with Shuttering.SupportedShutteringModes.
    /// </summary>
    public interface ICameraAcqParams
    {
        ICameraDetector CameraDetector { get; }
        ICameraExposureParams Exposure { get; }
        void FromSharedAcquisition(Acquisition acquisitionSettings);
        /// <summary>
        /// Two forms of one range: one returns a RangeData, the other writes the bounds to out
        /// parameters. ICameraExposureParams and IEnergyFilter repeat this pairing.
        /// </summary>
        RangeData<double> GetExposureTimeRange();
        void GetExposureTimeRange(out double minimum, out double maximum);
        /// <summary>
        /// NeededStorageSpace divides Area by Binning on each axis. For example, a 4096 x 4096 area
        /// at binning 2 x 2 gives 2048 x 2048 = 4,194,304 pixels, and 10 frames at 2 bytes per
        /// pixel need 83,886,080 bytes.
        /// </summary>
        ICameraReadoutParams Readout { get; }
        /// <summary>
        /// OverwriteShutteringMode returns Manual only when SupportedShutteringModes contains it
        /// and the shared settings ask for a pre-exposure or a pause. Otherwise it returns the
        /// current mode unchanged.
        /// </summary>
        ICameraShutteringParams Shuttering { get; }
        Acquisition ToSharedAcquisition();
    }

    /// <summary>
    /// Extends ICameraTask, so Start, Stop, Abort and Wait come from there and from IServerTask.
    /// This interface adds a settable preview context, single-frame viewing and a wait for the
    /// preview.
    /// </summary>
    public interface ICameraAcquisitionAndPreviewTask : ICameraTask
    {
        IDisposable<ICameraPreviewContext> PreviewContext { get; set; }
        void ViewSingle(int frameNo);
        void WaitForPreview();
    }

    /// <summary>
    /// Each Supports flag pairs by name with a capability property: Counting, Fractionating,
    /// Offloading, Preview and ContinuousAcquisition. Some derived detectors, such as
    /// IBioQuantumCameraDetector, also implement these capabilities directly.
    /// </summary>
    public interface ICameraDetector : IDetector
    {
        RawImageResult AcquireImage(ICameraAcqParams acqParams);
        CameraAcquisitionState AcquisitionState { get; }
        event EventHandler<EventArgs<CameraAcquisitionState>> AcquisitionStateChanged;
        IContinuousAcquisition ContinuousAcquisition { get; }
        ICounting Counting { get; }
        IFractionating Fractionating { get; }
        ICameraAcqParams GetDefaultAcqParams();
        void Insert();
        double InsertionDelay { get; }
        DetectorInsertionState InsertionState { get; }
        event EventHandler<EventArgs<DetectorInsertionState>> InsertionStateChanged;
        bool IsAlignIntegratedImageSupported { get; }
        CameraLocation Location { get; }
        IOffloading Offloading { get; }
        IPreview Preview { get; }
        ICameraProperties Properties { get; }
        void Retract();
        /// <summary>
        /// ReviseParameters has no result value, whereas VerifySetup reports through a
        /// SetupVerResult. Both take an ICameraAcqParams.
        /// </summary>
        void ReviseParameters(ICameraAcqParams acqParameters);
        CameraState State { get; }
        /// <summary>
        /// Each of the three change events carries an EventArgs of the type of its matching
        /// property: CameraAcquisitionState, DetectorInsertionState or CameraState.
        /// </summary>
        event EventHandler<EventArgs<CameraState>> StateChanged;
        bool SupportsContinuousAcquisition { get; }
        bool SupportsCounting { get; }
        bool SupportsFractionation { get; }
        bool SupportsOffloading { get; }
        bool SupportsPreview { get; }
        SetupVerResult VerifySetup(ICameraAcqParams acqParams);
    }

    public interface ICameraExposureParams
    {
        ExposureMode ExposureMode { get; set; }
        double ExposureTime { get; set; }
        /// <summary>
        /// Pre-exposure time and pause time each offer their range in both forms. In the shared
        /// Acquisition, a value above zero in either one makes OverwriteShutteringMode choose
        /// Manual when supported; for example, PreExposureTime 0 with pause 0.1 still gives Manual.
        /// </summary>
        RangeData<double> GetPreExposurePauseTimeRange();
        void GetPreExposurePauseTimeRange(out double min, out double max);
        RangeData<double> GetPreExposureTimeRange();
        void GetPreExposureTimeRange(out double min, out double max);
        double PreExposurePauseTime { get; set; }
        double PreExposureTime { get; set; }
    }

    public interface ICameraPreviewContext
    {
        string CameraName { get; }
        object IOMSource { get; }
        IPipelineSource PreviewOutput { get; }
    }

    public interface ICameraProperties
    {
        bool DoseSensitive { get; }
        bool Insertable { get; }
        IVector PixelSize { get; }
        CorrectionMode[] SupportedCorrectionModes { get; }
        CameraReadoutArea[] SupportedReadoutAreas { get; }
    }

    public interface ICameraReadoutParams
    {
        System.Drawing.Rectangle Area { get; set; }
        /// <summary>
        /// Binning is an IResolution whose X and Y NeededStorageSpace reads with integer division.
        /// A binning of 0 counts as 1 there, and a 4095-wide area at binning 2 gives 2047 columns.
        /// </summary>
        IResolution Binning { get; set; }
        CameraReadoutArea FixedReadoutArea { get; set; }
        double FrameRate { get; set; }
        bool IntermediateImages { get; set; }
        System.Drawing.Rectangle MaxArea { get; }
        IList<BinningMode> SupportedBinningModes { get; }
        IList<IResolution> SupportedBinnings { get; }
        IList<double> SupportedFrameRates { get; }
    }

    public interface ICameraShutteringParams
    {
        ShutteringMode ShutteringMode { get; set; }
        /// <summary>
        /// When this list is null, OverwriteShutteringMode returns the current mode rather than
        /// throwing.
        /// </summary>
        IList<ShutteringMode> SupportedShutteringModes { get; }
    }

    /// <summary>
    /// Start, Abort and Wait form the base lifecycle, and ICameraTask adds Stop, State and
    /// ExposureFinished. ICapAcquisitionControl declares the same five members plus an offload
    /// wait, without deriving from either interface.
    /// </summary>
    public interface IServerTask
    {
        void Start();
        void Abort();
        void Wait();
    }

    public interface ICameraTask : IServerTask
    {
        ICameraContext Context { get; set; }
        event Action ExposureFinished;
        ServerTaskState State { get; }
        void Stop();
    }

    public interface ICetaAcqParams : ICameraAcqParams
    {
        ICetaCameraDetector CetaCameraDetector { get; }
        /// <summary>
        /// FramesSummed is settable, and its bounds MinFramesSummed and MaxFramesSummed are
        /// read-only.
        /// </summary>
        int FramesSummed { get; set; }
        int MaxFramesSummed { get; }
        int MinFramesSummed { get; }
        bool NoiseReduction { get; set; }
        ReadoutMode ReadoutMode { get; set; }
        bool RollingShutter { get; set; }
    }

    public interface ICetaCameraDetector : ICameraDetector
    {
        /// <summary>
        /// A separate revise step for continuous acquisition that takes the Ceta parameter type.
        /// IRevisor expresses the same split through its isContinuousAcquisition flag.
        /// </summary>
        void ReviseParametersForContinuousAcquisition(ICetaAcqParams acqParameters);
    }

    public interface ICetaFCameraDetector : ICameraDetector, IFractionating, IPreview
    {
        /// <summary>
        /// Returns the frame count as an int. IFalconECCameraDetector declares the same method for
        /// its own parameter type.
        /// </summary>
        int ReviseContextAndGetNumberOfFrames(ICetaFAcqParams acqParams);
    }

    public interface IContinuousAcquisition
    {
        /// <summary>
        /// Starting returns a RawImage, and stopping takes no arguments. integrationCount is a
        /// long, as in IAcquisition.ActivateCcdAcquisition, which also receives the
        /// IContinuousAcquisition to start.
        /// </summary>
        RawImage StartContinuousAcquisition(ICameraAcqParams acqParams, long integrationCount);
        void StopContinuousAcquisition();
    }

    public interface ICounting
    {
        /// <summary>
        /// These counting properties are read-only on the detector. The settable counting choices
        /// are in ICountingParams.
        /// </summary>
        double DoseRateMeterCoefficient { get; }
        bool IsLinearModeSupported { get; }
    }

    public interface ICountingParams
    {
        bool AlignIntegratedImage { get; set; }
        bool ElectronCounting { get; set; }
        SizeF PixelSize { get; set; }
        /// <summary>
        /// The stored super-resolution factor is an int; IBioQuantumCameraDetector exposes
        /// SupportedSuperResolutionFactors as a sequence of ints.
        /// </summary>
        int StoredSuperResolutionFactor { get; set; }
    }

    public interface IDetector
    {
        string CommercialName { get; }
        /// <summary>
        /// Id is a Detector value, the same type IDetectors.Item takes as its index.
        /// </summary>
        Detector Id { get; }
        string Name { get; }
        DetectorType Type { get; }
    }

    public interface IDetectors
    {
        /// <summary>
        /// Camera, EDX, FluCam and STEM detectors come as separate typed lists, while Item returns
        /// only the general IDetector.
        /// </summary>
        IList<ICameraDetector> Cameras { get; }
        IList<IEdxDetector> EdxDetectors { get; }
        IList<IFluCam> FluCams { get; }
        IDetector Item(Detector index);
        IList<IStemDetector> StemDetectors { get; }
    }

    public interface IDewar
    {
        /// <summary>
        /// The event carries a double, the type of RefrigerantLevel.
        /// </summary>
        event EventHandler<Rendario.EventArgs<double>> OnRefrigerantLevelChanged;
        double RefrigerantLevel { get; }
        double RemainingTime { get; }
        DewarId Type { get; }
    }

    public interface IDistortionCorrection
    {
        Vector Distortion { get; set; }
        Vector DistortionCorrect { get; set; }
        VectorCollection DistortionCorrectionCollection { get; set; }
        TransformationMatrix2D StigToStig { get; set; }
    }

    /// <summary>
    /// Has the same three parameter sets as IBioQuantumAcqParams, so NeededStorageSpace and
    /// GetOffloadJobFileName apply to it in the same way.
    /// </summary>
    public interface IFalconECAcqParams : ICameraAcqParams, IFractionatingParams, ICountingParams
    {
        IFalconECCameraDetector FalconECCameraDetector { get; }
    }

    /// <summary>
    /// Besides counting and fractionating, this detector implements IPreview directly.
    /// OptimalECDoseRate is a read-only double.
    /// </summary>
    public interface IFalconECCameraDetector : ICameraDetector, ICounting, IFractionating, IPreview
    {
        FalconEcCameraDetectorType CameraType { get; }
        double OptimalECDoseRate { get; }
        int ReviseContextAndGetNumberOfFrames(IFalconECAcqParams acqParams);
    }

    /// <summary>
    /// The FluCam detector is also its own IContinuousAcquisition. GetDefaultFluCamAcqParams
    /// returns the FluCam parameter type, alongside the inherited GetDefaultAcqParams.
    /// </summary>
    public interface IFluCamDetector : IFluCam, ICameraDetector, IContinuousAcquisition
    {
        /// <summary>
        /// ExposureTime and Gain can be set directly on the detector, each with a read-only minimum
        /// and maximum.
        /// </summary>
        double ExposureTime { get; set; }
        double ExposureTimeMax { get; }
        double ExposureTimeMin { get; }
        FluCamModelType FluCamType { get; }
        double Gain { get; set; }
        double GainMax { get; }
        double GainMin { get; }
        IFlucamAcqParams GetDefaultFluCamAcqParams();
        IFluCamSettings[] SensitivityTable { get; }
    }

    public interface IFlucamAcqParams : ICameraAcqParams
    {
        /// <summary>
        /// Binning and ExposureTime are declared here directly, alongside the Readout.Binning and
        /// Exposure.ExposureTime inherited from ICameraAcqParams. DualExposure goes with
        /// ExposureTime2nd and DualExposureCorrection.
        /// </summary>
        IResolution Binning { get; set; }
        FlucamCorrectionMode CorrectionMode { get; set; }
        bool DualExposure { get; set; }
        double DualExposureCorrection { get; set; }
        double ExposureTime { get; set; }
        double ExposureTime2nd { get; set; }
        IFluCamDetector FluCamDetector { get; }
        double Gain { get; set; }
    }

    public interface IFractionating
    {
        /// <summary>
        /// The three Supports flags match the fractionation types in the helper classes.
        /// Equidistant is enabled when NumberOfFractions is above 0, varidistant when DoseFractions
        /// has any entry, and EER always, with 0 fractions.
        /// </summary>
        double FrameTime { get; }
        string IntermediateImagesStorageLocation { get; set; }
        int MaximumNumberOfDoseFractions { get; }
        int MultiplierForAlignedFractions { get; }
        void SaveIntermediateImagesDefinition(ISubFrameParams subframeParams);
        bool SupportsEerFractionation { get; }
        bool SupportsEquidistantFractionation { get; }
        bool SupportsVaridistantFractionation { get; }
        /// <summary>
        /// The out value is an IVaridistantFractionation built from one-based, inclusive frame
        /// ranges. For example, fractions 1..4 and 5..8 give NumberOfFractions 2, and two
        /// definitions are equal when their start and end frames match.
        /// </summary>
        SetupVerResult VerifyFractions(ICameraAcqParams acqParams, out IVaridistantFractionation varidistantFractionation);
    }

    public interface IFractionatingParams
    {
        /// <summary>
        /// GetOffloadJobFileName joins FractionStorageParameters.Path with FileNamePrefix plus the
        /// acquisition id, treating a null Path, prefix or parameter object as empty. For example,
        /// Path "data", prefix "run_" and id "7" give "data\run_7" on Windows.
        /// </summary>
        IImageStorageParameters FractionStorageParameters { get; set; }
        IFractionationType FractionationType { get; set; }
        /// <summary>
        /// GetNumberOfFrames is a method alongside the NumberOfFrames property. NeededStorageSpace
        /// reads the property and counts a value of 0 or below as 1 frame.
        /// </summary>
        int GetNumberOfFrames();
        IImageStorageParameters IntegratedImageStorageParameters { get; set; }
        int NumberOfFrames { get; }
    }

    public interface IMultiSegmentStemDetector : IStemDetector
    {
        /// <summary>
        /// Each segment context in SegmentContexts can be enabled or disabled on its own.
        /// MultiSegmentUtils.GenerateContextId names a segment output as detector name, hyphen,
        /// segment name, so "Det" and "Seg1" give "Det-Seg1".
        /// </summary>
        IMultiSegmentStemDetectorContext CreateMultiSegmentContext();
        IEnumerable<IStemDetectorSegment> Segments { get; }
    }

    public interface IMultiSegmentStemDetectorContext : IStemDetectorContext
    {
        IEnumerable<IStemDetectorSegmentContext> SegmentContexts { get; }
    }

    public interface IPiezoStage
    {
        void Disable();
        void Enable();
        void GetPositionRange(out StagePosition min, out StagePosition max);
        bool IsEnabled { get; }
        StageVelocity JogVelocity { get; }
        StagePosition Position { get; }
        void ResetPosition(StageAxisMask resetMask, StagePosition resetPosition, StageVelocity jogVelocity);
        /// <summary>
        /// Every move, jog, stop and wait takes a StageAxisMask that selects the axes. StartGotoAbs
        /// takes a target position and StartGotoRel a displacement, each with a maximum velocity.
        /// </summary>
        void StartGotoAbs(StageAxisMask movementMask, StagePosition targetPosition, StageVelocity maxVelocity);
        void StartGotoRel(StageAxisMask movementMask, StagePosition targetDisplacement, StageVelocity maxVelocity);
        void StartJog(StageAxisMask movementMask, StageVelocity targetVelocity);
        void Stop(StageAxisMask stopMask);
        /// <summary>
        /// Takes its own axis mask and a double time-out, so a wait can cover a subset of the axes.
        /// </summary>
        void WaitMoveCompleted(StageAxisMask movementMask, double timeOut);
    }

    public interface IPreview
    {
        /// <summary>
        /// Takes the same ICameraAcqParams as ICameraDetector.AcquireImage and returns the same
        /// RawImageResult.
        /// </summary>
        RawImageResult AcquirePreviewImage(ICameraAcqParams acqParams);
    }

    public interface IPreviewRawImageSet
    {
        /// <summary>
        /// The dose is nullable, as in the Dose helpers. Those return null when the metadata lacks
        /// a positive CountsPerElectron or the image is null; otherwise they return mean counts
        /// divided by that factor, so a mean of 50 at 25 gives 2.
        /// </summary>
        double? GetDose(int imageNr);
        void StartSaveImage(int imageNr, string filename);
    }

    public interface IProbeCorrector
    {
        PointD CondenserStigmator3Fold { get; set; }
        PointD CondenserStigmatorCoarse { get; set; }
        PointD CondenserStigmatorComa { get; set; }
    }

    public interface IProjectionAlignments
    {
        SizeF DiffractionShift { get; set; }
        SizeF ImageShift { get; set; }
        SizeF MagnificationCorrection { get; set; }
    }

    public interface IRawImageSet
    {
        RawImage GetImage(int imageNr);
        int NumberOfImages { get; }
    }

    public interface IStage
    {
        IList<ISpecimenHolder> AvailableSpecimenHolders { get; }
        /// <summary>
        /// CableConnected and HolderInserted are write-only. Detection is read back through
        /// IsCableDetected, IsHolderDetected and the CableDetected and HolderDetected events.
        /// </summary>
        bool CableConnected { set; }
        event EventHandler<EventArgs<bool>> CableDetected;
        event EventHandler<System.EventArgs> ConnectCable;
        RangeData<double> GetAxesLimits(StageAxisMask axisMask);
        event EventHandler<EventArgs<bool>> HolderDetected;
        bool HolderInserted { set; }
        bool InSelectHolderState { get; }
        bool IsCableDetected { get; }
        bool IsHolderDetected { get; }
        double KeepAwayDistance { get; }
        StagePosition MeasurePosition();
        double MeasurementReadoutInterval { get; }
        /// <summary>
        /// There are two Move overloads: one takes an explicit speed, the other chooses absolute or
        /// relative motion through isRelative. Both take the axis mask.
        /// </summary>
        void Move(StagePosition newPos, StageAxisMask movementMask, double speed);
        void Move(StagePosition newPos, bool isRelative, StageAxisMask movementMask);
        event EventHandler<EventArgs<DateTime>> MoveFinished;
        IPiezoStage PiezoStage { get; }
        StagePosition Position { get; }
        event EventHandler<EventArgs<StagePosition>> PositionChanged;
        event EventHandler<System.EventArgs> RemoveHolder;
        event EventHandler<EventArgs<bool>> SelectHolder;
        void SelectSpecimenHolder(ISpecimenHolder specimenHolder);
        IList<ISpecimenHolder> SelectableSpecimenHolders { get; }
        event EventHandler<EventArgs<ISpecimenHolder>> SelectedHolderChanged;
        ISpecimenHolder SelectedSpecimenHolder { get; }
        double StageFOV { get; }
        /// <summary>
        /// The alpha wobbler and jogging each come as a Start and Stop pair. StopJogging takes the
        /// mask of the axes being jogged.
        /// </summary>
        void StartAlphaWobbler(double amplitude);
        void StartJogging(StageAxisMask axisToJog, double speed);
        StageState State { get; }
        event EventHandler<EventArgs<StageState>> StateChanged;
        void StopAlphaWobbler();
        void StopJogging(StageAxisMask axisThatIsJogging);
    }

    public interface IStemDetector : IScanningDetector
    {
        /// <summary>
        /// A STEM detector is an IScanningDetector with Enable and CreateContext added.
        /// IMultiSegmentStemDetector adds segments and a multi-segment context on top.
        /// </summary>
        void Enable();
        IStemDetectorContext CreateContext();
    }

    public interface ISuperXDetector
    {
        ISuperXDetectorContext CreateContext();
        event EventHandler<EventArgs<DetectorInsertionState>> InsertionStateChanged;
        bool IsGunLensProtectorEnabled { get; set; }
        event EventHandler<EventArgs<double>> ProtectorEndingGunLens;
        event EventHandler<EventArgs<double>> ProtectorStartingGunLens;
        IList<ISuperXSegment> Segments { get; }
        ISuperXShutter Shutter { get; }
    }
}

namespace TemApp.OneOmp.Interfaces
{


    public interface IInstrumentFactory
    {
        /// <summary>
        /// Create takes the OMP configuration and returns an IInstrument, the same type as the
        /// Instrument property. IsSupported returns a Result.
        /// </summary>
        IInstrument Create(IOmpConfiguration ompConfiguration);
        void Destroy();
        IInstrument Instrument { get; }
        Result IsSupported();
    }

    public interface ITestCameraDetector
    {
        IIomCameraDetector IomCameraDetector { get; }
    }
}

namespace Rendario.Applications.Common.Omp.Interface.Interface
{
    public interface ICameraExposureSettings
    {
        /// <summary>
        /// The supported range is a read-only RangeData property here, whereas the parameter
        /// interfaces expose ranges through methods.
        /// </summary>
        double ExposureTime { get; set; }
        object IOMSource { get; }
        RangeData<double> SupportedExposureTimeRange { get; }
    }

    public interface ICetaFAcqParams : ICameraAcqParams, IFractionatingParams
    {
        ICetaFCameraDetector CetaFCameraDetector { get; }
    }

    public interface IFractionatingCameraContext : ICameraContext
    {
        /// <summary>
        /// Mirrors IFractionatingParams on the context side, with NumberOfFrames read-only. The
        /// fractionation property is named Fractionation here but FractionationType on the
        /// parameters.
        /// </summary>
        bool AlignIntegratedImage { get; set; }
        IImageStorageParameters FractionStorageParameters { get; set; }
        IFractionationType Fractionation { get; set; }
        int NumberOfFrames { get; }
    }
}

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapAcquisitionControl
    {
        void Abort();
        void Start();
        ServerTaskState State { get; }
        void Stop();
        void Wait();
        /// <summary>
        /// The only member that returns a Task; it yields a string array, while the other methods
        /// return void.
        /// </summary>
        Task<string[]> WaitForOffloadingFinishedAsync();
    }

    public interface ICapAcquisitionOutput
    {
        IPipelineSource Output { get; }
    }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    // AcquisitionBase
    public interface IAcquisition
    {
        /// <summary>
        /// Three AcquireCcdImage overloads: one takes a camera setting and returns a
        /// RawImageResult, and two take a FluCam and return a plain RawImage. The FluCam overloads
        /// take either full parameters or just exposure time and gain.
        /// </summary>
        RawImageResult AcquireCcdImage(ICameraSetting camera);
        RawImage AcquireCcdImage(IFluCamDetector cameraDetector, IFlucamAcqParams acqParams);
        RawImage AcquireCcdImage(IFluCamDetector cameraDetector, double exposureTime, double gain);
        RawImage AcquireImage(IScanningDetector scanningDetector, IRasterScanParams scanParams);
        /// <summary>
        /// The multi-detector forms return pairs keyed by a string, holding either a plain RawImage
        /// or a RawImageResult.
        /// </summary>
        IEnumerable<KeyValuePair<string, RawImage>> AcquireImages(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams);
        IEnumerable<KeyValuePair<string, RawImageResult>> AcquireImagesWithMetadata(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams);
        RawImage AcquireNextSynchronizedFrame();
        IEnumerable<KeyValuePair<string, RawImage>> AcquireNextSynchronizedFrames();
        /// <summary>
        /// CCD and FluCam acquisition each have an Activate and Deactivate pair by name.
        /// Integration and average counts are passed as long.
        /// </summary>
        RawImage ActivateCcdAcquisition(IContinuousAcquisition detector, ICameraAcqParams acqParams, long integrationCount);
        RawImage ActivateContinuousImaging(IScanningDetector scanningDetector, IRasterScanParams scanParams, long averageCount);
        RawImage ActivateFlucamAcquisition(IFluCamDetector detector, IFlucamAcqParams acqParams, long integrationCount);
        void ActivateSynchronizedImaging(IList<IScanningDetector> scanningDetectors, IRasterScanParams scanParams);
        IEnumerable<ICameraDetector> AvailableCameras { get; }
        ICameraDetector CurrentCamera { get; set; }
        void DeactivateAcquisition();
        void DeactivateCcdAcquisition(IContinuousAcquisition detector);
        void DeactivateFlucamAcquisition(IFluCamDetector detector);
        IFluCamDetector FindFluCam();
        ICameraSetting GetCameraSetting(string name);
        RangeData<double> GetDwellTimeMinMax();
        IEnumerable<IResolution> GetSupportedScanningResolutions();
        bool IsFlucamOnAcquisitionServer { get; }
        /// <summary>
        /// AcquisitionStarted carries a double, while AcquisitionFinished uses plain EventArgs.
        /// </summary>
        event EventHandler<EventArgs<double>> AcquisitionStarted;
        event EventHandler AcquisitionFinished;
    }

    // CmosProtectorBase
    public interface ICmosProtector
    {
        CmosProtectorState GetState();
    }

    // ColumnBufferCycleBase
    public interface IColumnBufferCycle
    {
        BufferCycleState BufferCycleState { get; }
        void StartBufferCycle();
    }

    // DetectorContextBase
    public interface IDetectorContext
    {
        IPipelineSource Output { get; }
        object Source { get; }
    }

    // EdxDetectorBase
    public interface IEdxDetector
    {
        string CommercialName { get; }
        IEdxTask CreateTask();
        void Disable();
        /// <summary>
        /// Dispersions and ShapingTimes are sequences of doubles, the type of the settable
        /// Dispersion and ShapingTime on IEdxDetectorContext.
        /// </summary>
        IEnumerable<double> Dispersions { get; }
        void Enable();
        Rendario.Applications.Common.Omp.Interface.Detector Id { get; }
        void Insert();
        DetectorInsertionState InsertionState { get; }
        bool IsAvailable { get; }
        bool IsEnabled { get; }
        bool IsRetractable { get; }
        string Name { get; }
        void Retract();
        IEnumerable<double> ShapingTimes { get; }
        DetectorType Type { get; }
    }

    // EdxDetectorContextBase
    public interface IEdxDetectorContext
    {
        object IOMSource { get; }
        int BinCount { get; set; }
        double Dispersion { get; set; }
        double OffSet { get; }
        IPipelineSource Output { get; }
        double ShapingTime { get; set; }
        object Source { get; }
    }

    // EdxDetectorContextsBase
    public interface IEdxDetectorContexts
    {
        void Add(Rendario.Applications.Common.Omp.Interface.IEdxDetectorContext edxDetectorContext);
    }

    // EnergyFilterBase
    public interface IEnergyFilter
    {
        double AdjustVoltage { get; set; }
        IEnergyFilterDriftTubeSettings[] DriftTubeSettings { get; }
        double DriftTubeVoltage { get; set; }
        /// <summary>
        /// The HighTensionOffset and SlitWidth ranges come in both RangeData and out-parameter
        /// forms, whereas PrismEnergyShift has only the RangeData form.
        /// </summary>
        RangeData<double> GetHighTensionOffsetRange();
        RangeData<double> GetPrismEnergyShiftRange();
        string GetSelectedApertureName();
        RangeData<double> GetSlitWidthRange();
        double HighTensionOffset { get; set; }
        void InsertSlit();
        bool IsDriftTubeSupported { get; }
        /// <summary>
        /// Asks the filter about itself, whereas IEnergyFilterSupportProvider answers for a filter
        /// passed to it.
        /// </summary>
        bool IsPropertySupported(EnergyFilterProperty prop);
        bool IsSlitAvailable { get; }
        bool IsSlitInserted { get; }
        EnergyFilterMode Mode { get; set; }
        string Name { get; }
        double PrismEnergyShift { get; set; }
        void RetractSlit();
        void SelectAperture(string name);
        double SlitWidth { get; set; }
        EnergyFilterStatus Status { get; }
        string[] SupportedApertures { get; }
        EnergyFilterMode[] SupportedModes { get; }
        EnergyFilterType Type { get; }
        void GetHighTensionOffsetRange(out double min, out double max);
        void GetSlitWidthRange(out double min, out double max);
    }

    // GaugeBase
    public interface IGauge
    {
        bool IsOverflow { get; }
        bool IsUnderflow { get; }
        string Name { get; }
        double Pressure { get; }
        GaugeState State { get; }
        TripInterval TripInterval { get; }
    }

    // IlluminationBase
    public interface IIllumination
    {
        Vector AlignGunShift { get; set; }
        Vector AlignGunTilt { get; set; }
        SizeF BeamAlignmentShift { get; set; }
        SizeF BeamAlignmentTilt { get; set; }
        double BeamConvergence { get; set; }
        RangeData<double> BeamConvergenceRange { get; }
        SizeF BeamDeflectionPerpendicularCorrection { get; set; }
        SizeF BeamLowerCorrection { get; set; }
        SizeF BeamShift { get; set; }
        SizeF BeamShiftPivotPoint { get; set; }
        SizeF BeamTiltPivotPoint { get; set; }
        C2CrossoverMode C2Crossover { get; set; }
        double C2LensPercentage { get; }
        double C3ImageDistParallel { get; }
        double C3ImageDistParallelOffset { get; set; }
        double C3LensPercentage { get; }
        void ChangeStemIntensity(double intensityChange);
        double CondenserCalibration { get; }
        CondenserMode CondenserMode { get; set; }
        PointD CondenserStigmator { get; set; }
        CondenserSubMode CondenserSubMode { get; set; }
        string GetApertureName(ApertureMechanismId id);
        double GetApertureSize(ApertureMechanismId id);
        RangeData<int> GetSpotSizeRange();
        double GetStemDeFocus();
        double GetStemDeFocus(StemFocusMechanism mechanism);
        double GetStemFocus();
        PointD GunStigmator { get; set; }
        Vector GunTiltPivotPoint { get; set; }
        bool HasCondenserStigmator { get; }
        bool HasGunStigmator { get; }
        double IlluminatedAreaDiameter { get; set; }
        double IlluminatedAreaDiameterMax { get; }
        double IlluminatedAreaDiameterMin { get; }
        IlluminationMode IlluminationMode { get; set; }
        double Intensity { get; set; }
        double IntensityDeFocus { get; set; }
        double IntensityFocus { get; set; }
        double IntensityForMinimalProbe { get; }
        double IntensityListValue { get; set; }
        bool IsIntensityDeFocusAvailable { get; }
        bool IsIntensityFocusAvailable { get; }
        bool IsIntensityZoomAllowed { get; }
        bool IsIntensityZoomEnabled { get; set; }
        double MiniCondenser { get; set; }
        ProbeMode ProbeMode { get; set; }
        void SetStemDeFocus(double value);
        void SetStemDeFocus(double value, StemFocusMechanism mechanism);
        void SetStemFocus(double value);
        Vector SpotList { get; set; }
        uint SpotSizeIndex { get; set; }
        StemFocusMechanism StemFocusStrategy { get; set; }
        double StemIntensity { get; set; }
        double StemMagnification { get; set; }
        uint StemMagnificationIndex { get; set; }
    }

    // IntegratedVibrationIsolationSystemBase
    public interface IIntegratedVibrationIsolationSystem
    {
        IvisState State { get; }
        event Action<IvisState> StateChanged;
    }

    // MetadataConverterHelperBase
    public interface IMetadataConverterHelper
    {
        void AddMissingParameters(Rendario.Common.Metadata.MetadataQuantified metadata);
    }

    // MonochromatorBase
    public interface IMonochromator
    {
        MonochromatorState State { get; }
        event Action<MonochromatorState> StateChanged;
    }

    // OpticsBase
    public interface IOptics
    {
        IAberrationFreeImageBeamShift AberrationFreeImageBeamShift { get; }
        bool AreCondenserDcDeflectorAlignmentsAvailable { get; }
        bool AutoNormalizeEnabled { get; set; }
        IBeamAcDeflectorAlignments BeamAcDeflectorAlignments { get; }
        void BlankBeam();
        double C3ImageDistanceParallelOffset { get; set; }
        ICondenserDcDeflectorAlignments CondenserDcDeflectorAlignments { get; }
        /// <summary>
        /// Takes the dose-sensitive camera and reports the outcome as a bool.
        /// </summary>
        bool DeactivateDoseProtector(ICameraDetector doseSensitiveCamera);
        IDistortionCorrection DistortionCorrection { get; }
        IEnergyFilter EnergyFilter { get; }
        string GetAlignmentsFolder();
        ITransformationMatrix2D GetImageShiftToBeamShiftConversionMatrix();
        IIllumination Illumination { get; }
        double IntensityPreset { get; set; }
        bool IsBeamBlanked();
        void LoadAlignmentsFromFile(string fileName);
        void NormalizeLenses(Lenses lenses);
        IProbeCorrector ProbeCorrector { get; }
        IProjection Projection { get; }
        void SaveAlignments();
        /// <summary>
        /// SaveAlignmentsToFile returns a Uri, LoadAlignmentsFromFile takes a plain file name, and
        /// SaveAlignments takes no argument.
        /// </summary>
        Uri SaveAlignmentsToFile(string fileName);
        double SphericalAberrationCoefficient { get; }
        void UnBlankBeam();
    }

    // ProjectionBase
    public interface IProjection
    {
        IProjectionAlignments Alignments { get; }
        double CameraLength { get; }
        uint CameraLengthIndex { get; set; }
        IEnumerable<ICameraLength> CameraLengths { get; }
        void ChangeStemFocus(double deFocusChange);
        double DeFocus { get; set; }
        SizeF DiffractionShift { get; set; }
        SizeF DiffractionStigmator { get; set; }
        double Focus { get; set; }
        /// <summary>
        /// The probe mode is nullable, so a call may pass no probe mode.
        /// </summary>
        IEnumerable<ICameraLength> GetCameraLengths(Rendario.SharedObjects.ProbeMode? probeMode);
        /// <summary>
        /// TEM magnifications are keyed by a uint, the same type as MagnificationIndex, for a given
        /// ObjectiveLensMode.
        /// </summary>
        IReadOnlyDictionary<uint, IMagnification> GetTemMagnifications(ObjectiveLensMode objectiveLensMode);
        SizeF ImageBeamShift { get; set; }
        SizeF ImageShift { get; set; }
        bool IsObjectiveDeFocusAvailable { get; }
        bool IsObjectiveFocusAvailable { get; }
        double Magnification { get; set; }
        uint MagnificationIndex { get; set; }
        MagnificationSeries MagnificationSeries { get; set; }
        ProjectionMode Mode { get; set; }
        double ObjectiveDeFocus { get; set; }
        double ObjectiveExcitation { get; }
        double ObjectiveFocus { get; set; }
        SizeF ObjectiveStigmator { get; set; }
        OpticalMode OpticalMode { get; }
        OpticalSubMode OpticalSubMode { get; }
        double StemFocus { get; set; }
        event EventHandler MagnificationChanged;
        event EventHandler FullScanFieldOfViewChanged;
    }

    // ScreenBase
    public interface IScreen
    {
        double MeasureScreenCurrent();
        double ScreenCurrent { get; }
        ScreenPosition ScreenPosition { get; }
        void SetScreenPosition(ScreenPosition pos);
        SmallScreenPosition SmallScreenPosition { get; }
    }

    // SourceBase
    public interface ISource
    {
        ConditioningState Conditioning { get; set; }
        bool Emission { get; set; }
        IFieldEmissionSource FieldEmissionSource { get; }
        /// <summary>
        /// Fixed-free steps and fixed values are arrays of doubles, alongside the RangeData
        /// returned by GetHighVoltageRange.
        /// </summary>
        double[] GetHighVoltageFixedFreeSteps();
        double[] GetHighVoltageFixedValues();
        RangeData<double> GetHighVoltageRange();
        HighVoltageState HVState { get; }
        double HighVoltage { get; set; }
        void HighVoltageOff();
        void HighVoltageOn();
        bool IsHTEnabled { get; }
        bool IsRecoveringFromFlashOver { get; }
        double LastMeasuredEmissionCurrent { get; }
        double LastMeasuredHighVoltage { get; }
        double MeasureHighVoltage();
        IMonochromator Monochromator { get; }
        SourceType Type { get; }
        event EventHandler HighVoltageChanged;
        event EventHandler HighVoltageStateChanged;
        event EventHandler RecoveringFromFlashOverChanged;
    }

    // StemDetectorSegmentBase
    public interface IStemDetectorSegment
    {
        double Gain { get; set; }
        string Name { get; }
        double Offset { get; set; }
    }

    // StemDetectorSegmentContextBase
    public interface IStemDetectorSegmentContext
    {
        void Disable();
        void Enable();
        bool IsEnabled { get; }
        string Name { get; }
    }

    // TemperatureControlBase
    public interface ITemperatureControl
    {
        IFillDewars FillDewars { get; }
        double GetRefrigerantLevel(RefrigerantLevels levelIndicator);
        bool IsAvailable { get; }
        bool IsDewarPresent(DewarId dewarId);
        bool IsSystemAtNitrogenTemperature();
    }

    // TemperatureControlFillDewarsBase
    public interface IFillDewars
    {
        void CancelWait();
        bool DewarsBusyFilling { get; }
        bool IsAvailable { get; }
        void Run();
        void RunAsync();
        bool ThreadIsRunning { get; }
    }

    // ColumnBase
    public interface IColumn
    {
        IList<IApertureMechanism> ApertureMechanisms { get; }
        Rendario.Applications.Common.Omp.Interface.IBeamStopper BeamStopper { get; }
        SizeF FullScanFieldOfView { get; set; }
        Vector FullScanFieldOfViewAsVector { get; set; }
        /// <summary>
        /// The full-scan field-of-view range is available for a given Optics setting or for the
        /// current mode. SetMode takes the same Optics type, while the Mode property is a
        /// ColumnMode.
        /// </summary>
        FieldOfViewRange GetFullScanFieldOfViewRange(Rendario.SharedObjects.Optics optics);
        FieldOfViewRange GetFullScanFieldOfViewRangeForCurrentMode();
        ColumnMode Mode { get; set; }
        Rendario.Applications.Common.Omp.Interface.IOptics Optics { get; }
        double ScanRotation { get; set; }
        void SetMode(Rendario.SharedObjects.Optics optics);
        bool ShutterOverrideOn { get; set; }
        ISource Source { get; }
        IStage Stage { get; }
        event EventHandler<EventArgs<Rendario.SharedObjects.ColumnMode>> ColumnModeChanged;
    }

    // CondenserDcDeflectorAlignmentsBase
    public interface ICondenserDcDeflectorAlignments
    {
        IVector LowerCorrection { get; set; }
        IVector Shift { get; set; }
        IVector ShiftPivotPoint { get; set; }
        IVector Tilt { get; set; }
        IVector TiltOffset { get; set; }
        IVector TiltPivotPoint { get; set; }
    }


    // RevisorBase
    public interface IRevisor<in TCameraAcqParams, in TCameraContext>
        where TCameraAcqParams : class, ICameraAcqParams
        where TCameraContext : class, ICameraContext
    {
        /// <summary>
        /// Both type parameters are contravariant and class-constrained. isContinuousAcquisition
        /// defaults to false, and the two Set…AndReviseContext methods split the same single versus
        /// continuous choice into separate calls.
        /// </summary>
        void ReviseParameters(TCameraAcqParams acqParameters, TCameraContext context, bool isContinuousAcquisition = false);
        /// <summary>
        /// cameraType is passed as a string, whereas the BioQuantum and Falcon detectors expose
        /// CameraType as their own enum types.
        /// </summary>
        void VerifyFractionationType(IFractionating fractionating, IFractionationType fractionationType, string cameraType);
        void SetParametersAndReviseContextForContinuousAcquisition(TCameraAcqParams acqParameters, TCameraContext context);
        void SetParametersAndReviseContextForSingleAcquisition(TCameraAcqParams acqParameters, TCameraContext context);
    }
}

namespace TemApp.OneOmp.Interfaces
{
    // ConfigurationBase
    public interface IConfiguration
    {
        bool AutoloaderAvailable { get; }
        bool AutomatedCryoBoxAvailable { get; }
        bool AutomaticAperturesAvailable { get; }
        CompuStagePiezoConfiguration CompuStagePiezoConfiguration { get; }
        CondenserLensSystem CondenserLensSystem { get; }
        bool EdxAvailable { get; }
        FegType Feg { get; }
        bool FlucamAvailable { get; }
        bool HealthMonitoringAvailable { get; }
        bool ImageCorrectorAvailable { get; }
        string InstrumentSerial { get; }
        bool IsIntegratedVibrationIsolationSystemConfigured { get; }
        bool IsLorentzModeAvailable { get; }
        bool IsMonochromatorAvailable { get; }
        bool MonochromatorAvailable { get; }
        ObjectiveLensType ObjectiveLensType { get; }
        bool PhasePlateAvailable { get; }
        bool ProbeCorrectorAvailable { get; }
        MicroscopeType ProductFamily { get; }
        string ProductId { get; }
        string ProductVersion { get; }
        bool StemAvailable { get; }
        /// <summary>
        /// TemServerVersion is a System.Version, while ProductVersion is a plain string.
        /// </summary>
        Version TemServerVersion { get; }
    }
}

namespace Rendario.Applications.Common.Omp.Interface.Interface
{
    // CameraContextBase
    public interface ICameraContext
    {
        /// <summary>
        /// Mirrors the exposure and readout settings of ICameraAcqParams through ExposureTime,
        /// ReadoutArea, PixelBinning and FixedReadoutArea. Its supported binnings and modes are
        /// arrays, where ICameraReadoutParams uses IList.
        /// </summary>
        Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode AcquisitionMode { get; set; }
        CorrectionMode CorrectionMode { get; set; }
        double ExposureTime { get; set; }
        RangeData<double> ExposureTimeRange { get; }
        CameraReadoutArea FixedReadoutArea { get; set; }
        Rectangle MaximumReadOutArea { get; }
        IPipelineSource Output { get; }
        IResolution PixelBinning { get; set; }
        Rectangle ReadoutArea { get; set; }
        /// <summary>
        /// Revise returns a bool, unlike the void ReviseParameters on the detector and the revisor.
        /// </summary>
        bool Revise();
        BinningMode[] SupportedBinningModes { get; }
        IResolution[] SupportedBinnings { get; }
    }
}
