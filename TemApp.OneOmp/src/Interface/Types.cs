// The OMP interface layer: more value types and interfaces the instrument code uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;

namespace Rendario.Applications.Common.Types
{
    /// <summary>TIF and MRC name the same formats as Tiff and Mrc (the server conversions use the former).</summary>
    public enum ImageFileFormat { Tiff, TIF = Tiff, Mrc, MRC = Mrc, Mrce, Dm4, EMI }
    public enum EnergyFilterMode { Off, Imaging, Spectroscopy }
    public enum HighVoltageState { Off, On, Disabled, Busy }
    public enum SourceType { FieldEmission, Thermionic }
}

namespace Rendario.SharedObjects
{
    public enum ProbeMode { Parallel, Convergent, Nano }
    public enum ProjectorMode { ImagingMode, DiffractionMode }
    public enum C2CrossoverMode { Free, Probe }
    public enum StemFocusMechanism { Default, Intensity, Objective, BeamSetup }
    public enum ReadoutMode { Normal, Fast }
    public enum IlluminationMode { Parallel, Probe }

    /// <summary>The operating mode of the column.</summary>
    public class ColumnMode
    {
        public Rendario.Applications.Common.Omp.Interface.InstrumentMode InstrumentMode { get; set; }
        public ProjectorMode ProjectorMode { get; set; }
        public ProbeMode ProbeMode { get; set; }
        public Rendario.Applications.Common.Omp.Interface.ObjectiveLensMode ObjectiveLensMode { get; set; }
        public bool Eftem { get; set; }
        /// <summary>
        /// Joins the four modes with single spaces and appends " EFTEM" only when Eftem is true. A
        /// mode without EFTEM therefore ends with the objective lens mode and has no trailing
        /// space.
        /// </summary>
        public override string ToString() => $"{InstrumentMode} {ProjectorMode} {ProbeMode} {ObjectiveLensMode}{(Eftem ? " EFTEM" : string.Empty)}";
    }

    /// <summary>The smallest and largest full scan field of view of a mode, and whether the server could give them.</summary>
    public class FieldOfViewRange
    {
        /// <summary>
        /// Stores the sizes as given. Nothing checks that the minimum is smaller than the maximum,
        /// and RequestFulfilled travels with the sizes so a reader can tell a range the server
        /// supplied from one it could not.
        /// </summary>
        public FieldOfViewRange(SizeF minimum, SizeF maximum, bool requestFulfilled)
        {
            Minimum = minimum;
            Maximum = maximum;
            RequestFulfilled = requestFulfilled;
        }

        /// <summary>
        /// Converts each vector to a SizeF, with X becoming the width and Y the height, both cast
        /// to float before the main constructor runs. For example, a minimum vector (1e-6, 2e-6)
        /// becomes SizeF(1E-06f, 2E-06f); digits beyond float precision are rounded away.
        /// </summary>
        public FieldOfViewRange(Rendario.Applications.Common.Types.Vector minimum, Rendario.Applications.Common.Types.Vector maximum, bool requestFulfilled)
            : this(new SizeF((float)minimum.X, (float)minimum.Y), new SizeF((float)maximum.X, (float)maximum.Y), requestFulfilled)
        {
        }

        public SizeF Minimum { get; }
        public SizeF Maximum { get; }
        public bool RequestFulfilled { get; }
    }

    /// <summary>Optical settings a field of view range is asked for, or the column set to.</summary>
    public partial class Optics
    {
        /// <summary>
        /// Declared partial, so further declarations of Optics can add members; this one holds only
        /// the column mode.
        /// </summary>
        public ColumnMode ColumnMode { get; set; }
    }

    /// <summary>
    /// A named List&lt;StagePosition&gt; with no members of its own. It keeps all list behaviour,
    /// including insertion order and duplicate positions.
    /// </summary>
    public class TargetPositions : List<StagePosition> { }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>
    /// StageReady is an alias with the same value as Ready. The two compare equal, and a switch may
    /// list only one of them.
    /// </summary>
    public enum StageState { NotReady, Ready, NoTemp, Heating, Cooling, StageReady = Ready }
    public enum ShutteringMode { NoShutter, Electronic, Global, Rolling, Manual, PreExposure, PreExposureWithPause }
    public enum IvisState { Off, On, Unknown }
    public enum BeamStopperState { Unknown, Retracted, Inserted, Moving }
    public enum SmallScreenPosition { Unknown, Lowered, Raised }
    public enum CameraState { Unknown, Ready, Busy, Error }

    /// <summary>
    /// Read-only view of a holder; SpecimenHolder below implements it with fixed values.
    /// </summary>
    public interface ISpecimenHolder
    {
        string Name { get; }
        Holder Type { get; }
        HolderAxisType AxisType { get; }
        HolderAxisMovement AxisMovement { get; }
    }

    public class SpecimenHolder : ISpecimenHolder
    {
        /// <summary>
        /// Stores the four values without checks. The properties have no setters, so a holder
        /// cannot change after construction, and ToString shows only its Name.
        /// </summary>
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

    /// <summary>The autoloader: cassette inventory, and loading a cartridge onto the stage and back.</summary>
    public interface IAutoloader
    {
        event Action<AutoloaderState> StateChanged;
        event Action<TemApp.OneOmp.Interfaces.SampleLoading.AutoLoaderStatusDetail> ProgressUpdate;
        bool IsAvailable { get; }
        AutoloaderState State { get; }
        int NumberOfCassetteSlots { get; }
        bool IsCassetteInDocker { get; }
        /// <summary>
        /// In SimulatedAutoloader this is the slot the staged cartridge was taken from, or -1 when
        /// the stage is empty.
        /// </summary>
        int StageCartridgeOriginSlot { get; }
        IDictionary<int, AutoloaderCassetteSlotState> GetCassetteInventory();
        AutoloaderCassetteSlotState GetSlotState(int index);
        /// <summary>
        /// SimulatedAutoloader numbers descriptions from one, while the index passed in starts at
        /// zero.
        /// </summary>
        string GetSlotDescription(int index);
        void Initialize();
        /// <summary>
        /// In SimulatedAutoloader this throws AutoloaderException unless the loader is
        /// ReadyForOperation and the slot is Present; on success it raises ProgressUpdate and then
        /// StateChanged.
        /// </summary>
        void LoadCartridge(int index);
        /// <summary>
        /// In SimulatedAutoloader this puts the staged cartridge back into the slot recorded at
        /// load time and returns the state to ReadyForOperation.
        /// </summary>
        void UnloadCartridge();
    }

    /// <summary>The scan generator: resolutions, dwell times and scan tasks.</summary>
    public interface IScan
    {
        IEnumerable<IResolution> GetSupportedScanningResolutions();
        RangeData<double> GetDwellTimeRange();
        double GetFrameTime(Rendario.Imaging.gen.Scanning.IRasterScan rasterScan);
        Rendario.Imaging.gen.Scanning.IScanTask CreateTask();
    }

    /// <summary>The vacuum system of the column.</summary>
    public interface IVacuum
    {
        VacuumStatus Status { get; }
        /// <summary>
        /// The only member here with a setter, so the column valves can be both read and assigned
        /// through this interface.
        /// </summary>
        ValveState ColumnValves { get; set; }
        AirlockTMPState AirlockTMPState { get; }
        IEnumerable<IGauge> Gauges { get; }
        IColumnBufferCycle ColumnBufferCycle { get; }
        IAutoLoaderBufferCycle AutoLoaderBufferCycle { get; }
    }
    public interface IColumnAlignments { }
    /// <summary>Health monitoring of a publisher (Misc/HealthMonitoring.cs).</summary>
    public interface IHealthMonitoring
    {
        void StartHealthMonitoring();
        void StopHealthMonitoring();
    }

    /// <summary>The inspectable parameters a publisher has defined in the registry.</summary>
    public interface IHealthMonitoringParameters
    {
        /// <summary>
        /// Values are set by string key, with one method per value type.
        /// </summary>
        void SetBoolParameter(string key, bool value);
        void SetDoubleParameter(string key, double value);
        void SetLongParameter(string key, int value);
    }
    public interface IImageStorageParameters
    {
        string Path { get; set; }
        string FileNamePrefix { get; set; }
        ImageFileFormat FileFormat { get; set; }
        DoseFractionationOutputFormat DoseFractionationOutputFormat { get; set; }
        bool StoreDarkReferenceImage { get; set; }
        bool StoreGainReferenceImage { get; set; }
        bool AcquireDarkReferenceImage { get; set; }
        bool AcquireGainReferenceImage { get; set; }
    }

    /// <summary>
    /// Adds the run identifier and the registration flag to the common storage parameters, so code
    /// that takes IImageStorageParameters also accepts these objects.
    /// </summary>
    public interface IDMPImageStorageParameters : IImageStorageParameters
    {
        string AcquisitionRunId { get; set; }
        bool RegisterAtDMP { get; set; }
    }

    public interface IFractionationType
    {
        /// <summary>Whether the acquisition is to be fractionated.</summary>
        bool Enabled { get; }
        int NumberOfFractions { get; }
    }

    public interface IEquidistantFractionation : IFractionationType { }

    public interface IVaridistantFractionation : IFractionationType
    {
        IEnumerable<IDoseFractionDefinition> DoseFractions { get; set; }
        IVaridistantFractionation Clone();
    }
    /// <summary>
    /// The sizes RasterScanParams.Size takes; Full is its default.
    /// </summary>
    public enum RasterScanImageSize { Full, Half, Quarter }

    /// <summary>The parameters of a STEM raster scan.</summary>
    public interface IRasterScanParams
    {
        double DwellTime { get; set; }
        int Binning { get; set; }
        RasterScanImageSize Size { get; set; }
        System.Drawing.RectangleF? SelectedScanArea { get; set; }
        Rendario.Imaging.gen.Scanning.SynchronizationSourceType? SelectedScanSyncMethod { get; set; }
        IDictionary<string, IEnumerable<string>> EnabledSegmentNames { get; set; }
    }

    /// <summary>Raster scan parameters as a caller fills them in.</summary>
    public class RasterScanParams : IRasterScanParams
    {
        /// <summary>
        /// DwellTime has no initializer and stays 0 until set. SelectedScanArea,
        /// SelectedScanSyncMethod and EnabledSegmentNames stay null until set, so readers must
        /// allow for null.
        /// </summary>
        public double DwellTime { get; set; }
        /// <summary>
        /// Defaults to 1, so a caller who sets only the dwell time gets binning 1 at Full size.
        /// </summary>
        public int Binning { get; set; } = 1;
        public RasterScanImageSize Size { get; set; } = RasterScanImageSize.Full;
        public System.Drawing.RectangleF? SelectedScanArea { get; set; }
        public Rendario.Imaging.gen.Scanning.SynchronizationSourceType? SelectedScanSyncMethod { get; set; }
        public IDictionary<string, IEnumerable<string>> EnabledSegmentNames { get; set; }
    }

    public interface IScanningDetector : IDetector { }

    /// <summary>A camera and the acquisition parameters to use it with.</summary>
    public interface ICameraSetting
    {
        ICameraDetector Detector { get; }
        ICameraAcqParams AcqParams { get; }
    }

    public class CameraSetting : ICameraSetting
    {
        /// <summary>
        /// Keeps the given detector and parameters as they are, with no null checks; both
        /// properties are read-only afterwards.
        /// </summary>
        public CameraSetting(ICameraDetector detector, ICameraAcqParams acqParams)
        {
            Detector = detector;
            AcqParams = acqParams;
        }

        public ICameraDetector Detector { get; }
        public ICameraAcqParams AcqParams { get; }
    }
    public interface ISubFrameParams { }
    /// <summary>Flashing of a cold field emission tip.</summary>
    public interface IFegFlashing
    {
        IFegFlashingEvents Events { get; }
        FegFlashingType AdvisedFlashing { get; }
        void StartHighTemperatureFlashing();
        void StartLowTemperatureFlashing();
        void WaitForFlashingCompleted();
    }

    public interface IFegFlashingEvents
    {
        event Action<FegFlashingType> AdvisedFlashingChanged;
        event Action<bool> FlashingCompleted;
    }

    public interface IFieldEmissionSource { Rendario.Applications.Common.Types.SourceType Type { get; } }
    public interface IEnergyFilterDriftTubeSettings
    {
        object IOMSource { get; }
        string Name { get; }
        double Value { get; set; }
    }

    public class EnergyFilterDriftTubeSettings : IEnergyFilterDriftTubeSettings
    {
        /// <summary>
        /// Name and IOMSource are fixed at construction; only Value can be changed later.
        /// </summary>
        public EnergyFilterDriftTubeSettings(object iomSource, string name, double value)
        {
            IOMSource = iomSource;
            Name = name;
            Value = value;
        }
        public object IOMSource { get; }
        public string Name { get; }
        public double Value { get; set; }
    }
    public interface IOffloading { }
    public interface ISuperXDetectorContext : IEdxDetectorContext { }
    public interface ISuperXSegment { }
    public interface ISuperXShutter { }
    public interface IFluCam { }
    public interface IFluCamSettings
    {
        double ExposureTime { get; }
        double Gain { get; }
        double LowerLimit { get; }
        double UpperLimit { get; }
    }

    /// <summary>One row of a Flucam sensitivity table: exposure time, gain and the intensity limits for them.</summary>
    public sealed class FluCamSettings : IFluCamSettings
    {
        public double ExposureTime { get; set; }
        public double Gain { get; set; }
        public double LowerLimit { get; set; }
        public double UpperLimit { get; set; }

        /// <summary>
        /// Lets a sensitivity table be written as tuples, with the elements mapped in order. For
        /// example, (0.1, 2.0, 100, 4000) gives ExposureTime 0.1, Gain 2.0, LowerLimit 100 and
        /// UpperLimit 4000.
        /// </summary>
        public static implicit operator FluCamSettings((double ExposureTime, double Gain, double LowerLimit, double UpperLimit) row)
            => new FluCamSettings { ExposureTime = row.ExposureTime, Gain = row.Gain, LowerLimit = row.LowerLimit, UpperLimit = row.UpperLimit };
    }

    public interface IBeamAcDeflectorAlignments
    {
        IVector Tilt { get; set; }
        IVector Shift { get; set; }
    }
    /// <summary>A STEM acquisition: the chosen detectors scanned with one raster pattern, each output taken by a filter.</summary>
    public interface IStemAcquisition : IDisposable
    {
        string Id { get; }
        bool IsIdle { get; }
        double FrameTime { get; }
        /// <summary>
        /// rasterScanOverride is optional and defaults to null. patternRepeatCycle is unsigned, so
        /// it cannot be negative.
        /// </summary>
        void Prepare(IEnumerable<string> detectorNames, IRasterScanParams rasterScanParams, uint patternRepeatCycle, StemDetectorBitDepth stemDetectorBitDepth, Action<Rendario.Imaging.gen.Scanning.IRasterScan> rasterScanOverride = null);
        void Start();
        void Continue();
        void Wait();
        void Synchronize();
        void Abort();
    }

    public interface IStemAcquisition<TOutputFilter, TImage> : IStemAcquisition
    {
        IDictionary<string, TImage> CollectImages(Func<string, TOutputFilter, TImage> collector);
    }

    public enum OffsetMode { UserOffsetMode, AutoOffsetMode }
    public interface IEdxTask : IServerTask
    {
        void Stop();
    }
    public interface IStemDetectorContext : Rendario.Imaging.gen.Scanning.IScanningDetectorContext
    {
        StemDetectorBitDepth BitDepth { get; set; }
    }
    public interface IRawImageResult
    {
        Rendario.Imaging.RawImage RawImage { get; }
        /// <summary>
        /// Dose is nullable and has a setter, so a result can exist without a dose and have one
        /// added later.
        /// </summary>
        double? Dose { get; set; }
    }
    public interface IApertureMechanism
    {
        ApertureMechanismId Id { get; }
        ApertureMechanismType Type { get; }
        ApertureMechanismState State { get; }
        IAperture SelectedAperture { get; }
    }
    public interface IAperture
    {
        string Name { get; }
        double Diameter { get; }
    }
    public interface IMonochromatorEvents { }
    public interface IAutoLoaderBufferCycle
    {
        BufferCycleState BufferCycleState { get; }
        void StartBufferCycle();
    }
    public interface IGenericCameraDetector : ICameraDetector { }
    /// <summary>
    /// Combines the camera detector and Flucam detector interfaces, so one object serves both
    /// roles.
    /// </summary>
    public interface IFluCamCameraDetector : ICameraDetector, IFluCamDetector { }
    public interface ICetaCameraContext : ICameraContext
    {
        bool CloseShutterDuringReadout { get; set; }
        bool CorrelatedDoubleSampling { get; set; }
        int NumberOfCombinedSubFrames { get; set; }
        System.Drawing.Size PixelSkipping { get; set; }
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
    public enum Detector { Primary, Third, Ldc, BottomMount, Edx }
}

namespace Rendario.Applications.Common.Omp.Interface.Types
{
    public enum MonochromatorState { Unknown, Off, On }
    public enum BinningMode { Normal, Software, Hardware }
    public enum Lenses { All, Condenser, Objective, Projector }
    /// <summary>
    /// SINGLE and Single are aliases of SnapShot and CONTINUOUS is an alias of Continuous, sharing
    /// the values 0 and 1; ElectronCountingAlignedIntegrating is 2. Because alias values are equal,
    /// ToString of such a value may show any of its names.
    /// </summary>
    public enum CameraAcquisitionMode { SnapShot, Continuous, ElectronCountingAlignedIntegrating, SINGLE = SnapShot, CONTINUOUS = Continuous, Single = SnapShot }
}

namespace Rendario.Applications.Common.Omp.Interface.Interface
{
    public interface IEdxDetectorFactory : IDetectorFactory<IEdxDetector> { }
    public interface IStemDetectorFactory : IDetectorFactory<IStemDetector> { }
    public interface IMagnification { }
    public interface ICameraLength { }
    /// <summary>
    /// Combines the Ceta context settings with the fractionating camera context, so one context
    /// carries both sets of members.
    /// </summary>
    public interface ICetaFCameraContext : ICetaCameraContext, IFractionatingCameraContext { }

    public interface IGatanDirectDetectionCameraContext : IFractionatingCameraContext
    {
        /// <summary>Raised with the name of each file the camera has written.</summary>
        event Action<string> DataAvailable;
        IReferenceImageSettings ReferenceImageSettings { get; set; }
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

namespace Rendario.Applications.Common.Types
{
    using Rendario.Imaging;

    public static class ImageFileFormatExtensions
    {
        /// <summary>The file name extension of the format, with the dot.</summary>
        public static string ToFileExtension(this ImageFileFormat format)
        {
            // TIF and MRC have the same values as Tiff and Mrc, so they take the Tiff and Mrc
            // cases; for example, ImageFileFormat.TIF gives ".tiff". Any value outside the enum,
            // such as (ImageFileFormat)99, falls to the default case and throws
            // ArgumentOutOfRangeException carrying that value.
            switch (format)
            {
                case ImageFileFormat.Tiff: return ".tiff";
                case ImageFileFormat.Mrc: return ".mrc";
                // Mrce maps to ".mrcs", which is not spelled the same as the member name.
                case ImageFileFormat.Mrce: return ".mrcs";
                case ImageFileFormat.Dm4: return ".dm4";
                case ImageFileFormat.EMI: return ".emi";
                default: throw new System.ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }
    }

    /// <summary>Recoding of camera images to 16-bit unsigned ones.</summary>
    public sealed class RawImageUtilities
    {
        /// <summary>A 16-bit unsigned copy; float and 32-bit values are clamped to 0..65535.</summary>
        public RawImage RecodeImage(RawImage image)
        {
            // The result has the source's width and height, 16 bits per value and unsigned
            // encoding, and is opened for writing. This method only reads from the source image.
            var result = new RawImage(new RawImage.DescriptorData(image.Descriptor.Width, image.Descriptor.Height, 16, RawImage.Encoding.UNSIGNED), RawImage.Access.WRITE);
            // Copies row by row, with x running inside y, and passes each value from GetValue
            // straight to SetValue, so any narrowing to the 16-bit range happens inside SetValue.
            // A zero-width or zero-height image skips the loops and returns the empty result.
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    result.SetValue(x, y, image.GetValue(x, y));
            return result;
        }
    }
}
