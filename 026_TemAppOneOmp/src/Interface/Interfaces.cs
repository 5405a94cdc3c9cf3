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
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;

namespace Rendario.Applications.Common.Omp.Interface
{
    public interface IAberrationFreeImageBeamShift
    {
        void Disable();
        void Enable();
        bool IsAllowed { get; }
        bool IsCalibrated { get; }
        bool IsEnabled { get; }
        event EventHandler<Rendario.EventArgs<bool>> IsEnabledChanged;
    }

    public interface IBeamStopper
    {
        void Insert();
        bool IsAvailable { get; }
        void Retract();
        BeamStopperState State { get; }
    }

    public interface IBioQuantumAcqParams
    {
        IBioQuantumCameraDetector BioQuantumCameraDetector { get; }
    }

    public interface IBioQuantumCameraDetector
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

    public interface ICameraAcqParams
    {
        ICameraDetector CameraDetector { get; }
        ICameraExposureParams Exposure { get; }
        void FromSharedAcquisition(Acquisition acquisitionSettings);
        RangeData<double> GetExposureTimeRange();
        void GetExposureTimeRange(out double minimum, out double maximum);
        ICameraReadoutParams Readout { get; }
        ICameraShutteringParams Shuttering { get; }
        Acquisition ToSharedAcquisition();
    }

    public interface ICameraAcquisitionAndPreviewTask
    {
        IDisposable<ICameraPreviewContext> PreviewContext { get; set; }
        void ViewSingle(int frameNo);
        void WaitForPreview();
    }

    public interface ICameraDetector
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
        void ReviseParameters(ICameraAcqParams acqParameters);
        CameraState State { get; }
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
        IList<ShutteringMode> SupportedShutteringModes { get; }
    }

    public interface ICameraTask
    {
        ICameraContext Context { get; set; }
        event Action ExposureFinished;
        ServerTaskState State { get; }
        void Stop();
    }

    public interface ICetaAcqParams
    {
        ICetaCameraDetector CetaCameraDetector { get; }
        int FramesSummed { get; set; }
        int MaxFramesSummed { get; }
        int MinFramesSummed { get; }
        bool NoiseReduction { get; set; }
        ReadoutMode ReadoutMode { get; set; }
        bool RollingShutter { get; set; }
    }

    public interface ICetaCameraDetector
    {
        void ReviseParametersForContinuousAcquisition(ICetaAcqParams acqParameters);
    }

    public interface ICetaFCameraDetector
    {
        int ReviseContextAndGetNumberOfFrames(ICetaFAcqParams acqParams);
    }

    public interface IContinuousAcquisition
    {
        RawImage StartContinuousAcquisition(ICameraAcqParams acqParams, long integrationCount);
        void StopContinuousAcquisition();
    }

    public interface ICounting
    {
        double DoseRateMeterCoefficient { get; }
        bool IsLinearModeSupported { get; }
    }

    public interface ICountingParams
    {
        bool AlignIntegratedImage { get; set; }
        bool ElectronCounting { get; set; }
        SizeF PixelSize { get; set; }
        int StoredSuperResolutionFactor { get; set; }
    }

    public interface IDetector
    {
        string CommercialName { get; }
        Detector Id { get; }
        string Name { get; }
        DetectorType Type { get; }
    }

    public interface IDetectors
    {
        IList<ICameraDetector> Cameras { get; }
        IList<IEdxDetector> EdxDetectors { get; }
        IList<IFluCam> FluCams { get; }
        IDetector Item(Detector index);
        IList<IStemDetector> StemDetectors { get; }
    }

    public interface IDewar
    {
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

    public interface IFalconECAcqParams
    {
        IFalconECCameraDetector FalconECCameraDetector { get; }
    }

    public interface IFalconECCameraDetector
    {
        FalconEcCameraDetectorType CameraType { get; }
        double OptimalECDoseRate { get; }
        int ReviseContextAndGetNumberOfFrames(IFalconECAcqParams acqParams);
    }

    public interface IFluCamDetector
    {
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

    public interface IFlucamAcqParams
    {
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
        double FrameTime { get; }
        string IntermediateImagesStorageLocation { get; set; }
        int MaximumNumberOfDoseFractions { get; }
        int MultiplierForAlignedFractions { get; }
        void SaveIntermediateImagesDefinition(ISubFrameParams subframeParams);
        bool SupportsEerFractionation { get; }
        bool SupportsEquidistantFractionation { get; }
        bool SupportsVaridistantFractionation { get; }
        SetupVerResult VerifyFractions(ICameraAcqParams acqParams, out IVaridistantFractionation varidistantFractionation);
    }

    public interface IFractionatingParams
    {
        IImageStorageParameters FractionStorageParameters { get; set; }
        IFractionationType FractionationType { get; set; }
        int GetNumberOfFrames();
        IImageStorageParameters IntegratedImageStorageParameters { get; set; }
        int NumberOfFrames { get; }
    }

    public interface IMultiSegmentStemDetector
    {
        IMultiSegmentStemDetectorContext CreateMultiSegmentContext();
        IEnumerable<IStemDetectorSegment> Segments { get; }
    }

    public interface IMultiSegmentStemDetectorContext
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
        void StartGotoAbs(StageAxisMask movementMask, StagePosition targetPosition, StageVelocity maxVelocity);
        void StartGotoRel(StageAxisMask movementMask, StagePosition targetDisplacement, StageVelocity maxVelocity);
        void StartJog(StageAxisMask movementMask, StageVelocity targetVelocity);
        void Stop(StageAxisMask stopMask);
        void WaitMoveCompleted(StageAxisMask movementMask, double timeOut);
    }

    public interface IPreview
    {
        RawImageResult AcquirePreviewImage(ICameraAcqParams acqParams);
    }

    public interface IPreviewRawImageSet
    {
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
        void Move(StagePosition newPos, StageAxisMask movementMask, double speed);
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
        void StartAlphaWobbler(double amplitude);
        void StartJogging(StageAxisMask axisToJog, double speed);
        StageState State { get; }
        event EventHandler<EventArgs<StageState>> StateChanged;
        void StopAlphaWobbler();
        void StopJogging(StageAxisMask axisThatIsJogging);
    }

    public interface IStemDetector
    {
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
    public interface IBioQuantumRevisor<IGatanDirectDetectionCameraContext>
    {
        string RootStoragePath { get; set; }
    }

    public interface IFlucamAvailabilityProvider
    {
        bool IsAvailable { get; }
    }

    public interface IInstrumentFactory
    {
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
        double ExposureTime { get; set; }
        object IOMSource { get; }
        RangeData<double> SupportedExposureTimeRange { get; }
    }

    public interface ICetaFAcqParams
    {
        ICetaFCameraDetector CetaFCameraDetector { get; }
    }

    public interface IFractionatingCameraContext
    {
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
        Task<string[]> WaitForOffloadingFinishedAsync();
    }

    public interface ICapAcquisitionOutput
    {
        IPipelineSource Output { get; }
    }
}

