// The OMP interface layer: more value types and interfaces the instrument code uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;

namespace Rendario.Applications.Common.Types
{
    public enum ImageFileFormat { Tiff, TIF, Mrc, MRC, Mrce, Dm4, EMI }
    public enum EnergyFilterMode { Off, Imaging, Spectroscopy }
    public enum HighVoltageState { Off, On, Disabled, Busy }
    public enum SourceType { FieldEmission, Thermionic }
}

namespace Rendario.SharedObjects
{
    public enum ProbeMode { Parallel, Convergent }
    public enum ProjectorMode { ImagingMode, DiffractionMode }
    public enum C2CrossoverMode { Free, Probe }
    public enum StemFocusMechanism { Default, Intensity, Objective, BeamSetup }
    public enum ReadoutMode { Normal, Fast }
    public enum IlluminationMode { Parallel, Probe }

    public class ColumnMode
    {
        public Rendario.Applications.Common.Omp.Interface.InstrumentMode InstrumentMode { get; set; }
        public ProjectorMode ProjectorMode { get; set; }
        public ProbeMode ProbeMode { get; set; }
        public Rendario.Applications.Common.Omp.Interface.ObjectiveLensMode ObjectiveLensMode { get; set; }
    }

    public class FieldOfViewRange
    {
        public FieldOfViewRange(SizeF minimum, SizeF maximum) { Minimum = minimum; Maximum = maximum; }
        public SizeF Minimum { get; }
        public SizeF Maximum { get; }
    }

    /// <summary>Optical settings a field of view range is asked for.</summary>
    public class Optics
    {
        public ColumnMode ColumnMode { get; set; }
        public double Magnification { get; set; }
    }

    public class TargetPositions : List<StagePosition> { }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    public enum StageState { NotReady, Ready, NoTemp, Heating, Cooling, StageReady = Ready }
    public enum ShutteringMode { NoShutter, Electronic, Global, Rolling, Manual, PreExposure, PreExposureWithPause }
    public enum IvisState { Off, On, Unknown }
    public enum BeamStopperState { Unknown, Retracted, Inserted, Moving }
    public enum SmallScreenPosition { Unknown, Lowered, Raised }
    public enum CameraState { Unknown, Ready, Busy, Error }

    public interface ISpecimenHolder
    {
        string Name { get; }
        Holder Type { get; }
        HolderAxisType AxisType { get; }
        HolderAxisMovement AxisMovement { get; }
    }

    public class SpecimenHolder : ISpecimenHolder
    {
        public SpecimenHolder(string name, Holder type, HolderAxisType axisType, HolderAxisMovement axisMovement)
        {
            Name = name; Type = type; AxisType = axisType; AxisMovement = axisMovement;
        }

        public string Name { get; }
        public Holder Type { get; }
        public HolderAxisType AxisType { get; }
        public HolderAxisMovement AxisMovement { get; }
        public override string ToString() => Name;
    }

    public interface IAutoloader { }
    public interface IScan { }
    public interface IVacuum { }
    public interface IColumnAlignments { }
    public interface IHealthMonitoring { }
    public interface IHealthMonitoringParameters { }
    public interface IImageStorageParameters
    {
        string Path { get; set; }
        string FileNamePrefix { get; set; }
        ImageFileFormat FileFormat { get; set; }
        DoseFractionationOutputFormat DoseFractionationOutputFormat { get; set; }
        bool StoreDarkReferenceImage { get; set; }
        bool StoreGainReferenceImage { get; set; }
    }

    public interface IDMPImageStorageParameters : IImageStorageParameters
    {
        string AcquisitionRunId { get; set; }
        bool RegisterAtDMP { get; set; }
    }

    public interface IFractionationType { }

    public interface IEquidistantFractionation : IFractionationType
    {
        int NumberOfFractions { get; }
    }

    public interface IVaridistantFractionation : IFractionationType
    {
        IEnumerable<IDoseFractionDefinition> DoseFractions { get; set; }
        IVaridistantFractionation Clone();
    }
    public interface IRasterScanParams { }
    public interface IScanningDetector { }
    public interface ICameraSetting { }
    public interface ISubFrameParams { }
    public interface IFieldEmissionSource { }
    public interface IEnergyFilterDriftTubeSettings { }
    public interface IOffloading { }
    public interface ISuperXDetectorContext { }
    public interface ISuperXSegment { }
    public interface ISuperXShutter { }
    public interface IFluCam { }
    public interface IFluCamSettings { }
    public interface IStemAcquisition { }
    public interface IEdxTask { }
    public interface IFillDewars { }
    public interface IStemDetectorContext { }
    public interface IRawImageResult { }
    public interface IApertureMechanism { }
    public interface IMonochromatorEvents { }
    public interface IAutoLoaderBufferCycle { }
    public interface IGenericCameraDetector : ICameraDetector { }
    public interface IFluCamCameraDetector : ICameraDetector, IFluCamDetector { }
    public interface ICetaCameraContext : ICameraContext
    {
        bool CloseShutterDuringReadout { get; set; }
        bool CorrelatedDoubleSampling { get; set; }
        int NumberOfCombinedSubFrames { get; set; }
        bool PixelSkipping { get; set; }
    }

    public interface IFalconECContext : IFractionatingCameraContext
    {
        bool ElectronCounting { get; set; }
        bool RecordFinalImage { get; set; }
        string RecordingLabel { get; set; }
    }

    public interface IFlucamCameraContext : ICameraContext
    {
        double Gain { get; set; }
        void EnableHDRExposureSettings();
    }
    public interface IStorageServerClient { }
    public enum Detector { Primary, Third, Ldc, BottomMount, Edx }
}

namespace Rendario.Applications.Common.Omp.Interface.Types
{
    public enum MonochromatorState { Unknown, Off, On }
    public enum BinningMode { Normal, Software, Hardware }
    public enum Lenses { All, Condenser, Objective, Projector }
    public enum CameraAcquisitionMode { SnapShot, Continuous, ElectronCountingAlignedIntegrating, SINGLE = SnapShot, CONTINUOUS = Continuous }
}

namespace Rendario.Applications.Common.Omp.Interface.Interface
{
    public interface IEdxDetectorFactory : IDetectorFactory<IEdxDetector> { }
    public interface IStemDetectorFactory : IDetectorFactory<IStemDetector> { }
    public interface IMagnification { }
    public interface ICameraLength { }
    public interface ICetaFCameraContext : ICetaCameraContext, IFractionatingCameraContext { }

    public interface IGatanDirectDetectionCameraContext : IFractionatingCameraContext
    {
        bool ElectronCounting { get; set; }
        string RootStoragePath { get; set; }
        int StoredSuperResolutionFactor { get; set; }
    }
}

namespace TemApp.OneOmp.Interfaces
{
    public enum FractionationType { AllFramesFractionation, EquidistantFractionation, VaridistantFractionation }
    }

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public enum CapAcquisitionMode { SingleAcquisition, ContinuousAcquisition, DoseFractionPreview, DoseFractionRecording }
    public enum ExposureSettingsType { TimeBased }
    public interface ICapDoseFractionPreviewSettings { }
}
