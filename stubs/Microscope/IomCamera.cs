// Stands in for the microscope server's camera interop (IomAcquisitionCoreRCW, IomAcquisitionCameraRCW): simulated
// cameras (a Ceta, a Falcon 4i and a Falcon 4, a BioQuantum, a Flucam and a generic one) that insert, retract and acquire 16-bit
// images of the asked readout area and binning. The image shows a synthetic specimen that moves with the stage
// (x, y), and with image shift and beam tilt times defocus, and blurs with defocus and stage height.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.gen;
using Rendario.Common.gen.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.gen.Pipeline;

namespace IomAcquisitionCoreRCW
{
    public enum DetectorInsertionState { eRetracted, eMoving, eInserted, eEngaged, eFaulted }
    public enum TaskState { eTaskStateIdle, eTaskStateRunning, eTaskStateCanceling }
}

namespace IomAcquisitionCameraRCW
{
    using IomAcquisitionCoreRCW;

    public enum CameraAcquisitionMode { Snapshot, ContinuousAcquisition }
    public enum CameraCorrectionMode { None, Dark, DarkAndGain }
    public enum CameraShutter { NoShutter, Electronic, Global, Rolling }
    public enum GatanDoseFractionsDataFormat { Individual, Summed, Aligned }
    public enum ImageFileFormat { Tiff, TiffCompression, Mrc, MrcStack, Emi }
    public enum enCameraLocation { Unknown, Primary, BottomMount, LDC }
    public enum enCmosProtectorState { Open, Opening, Closing, Closed }

    public delegate void InsertionStateChangedHandler(DetectorInsertionState state);

    public interface ICameraDetectorEvents_Event { event InsertionStateChangedHandler InsertionStateChanged; }

    public interface ICmosProtector { enCmosProtectorState GetState(); }

    public interface IFractionationType { }
    public interface IEquidistantFractionation : IFractionationType { int NumberOfFractions { get; set; } }
    public interface IVaridistantFractionation : IFractionationType { IList<RangeInt> Fractions { get; } }
    public interface IEerFractionation : IFractionationType { }
    public class EquidistantFractionation : IEquidistantFractionation { public int NumberOfFractions { get; set; } }
    public class VaridistantFractionation : IVaridistantFractionation { public IList<RangeInt> Fractions { get; } = new List<RangeInt>(); }
    public class EerFractionation : IEerFractionation { }

    public interface IGatanDoseFractionsStorageParameters
    {
        string Path { get; set; }
        string FileNamePrefix { get; set; }
        ImageFileFormat FileFormat { get; set; }
        GatanDoseFractionsDataFormat DataFormat { get; set; }
        bool SaveReferenceImages { get; set; }
    }

    public class GatanDoseFractionsStorageParameters : IGatanDoseFractionsStorageParameters
    {
        public string Path { get; set; }
        public string FileNamePrefix { get; set; }
        public ImageFileFormat FileFormat { get; set; }
        public GatanDoseFractionsDataFormat DataFormat { get; set; }
        public bool SaveReferenceImages { get; set; }
    }

    public interface IReferenceImageSettings
    {
        bool AcquireDarkReferenceImage { get; set; }
        bool AcquireGainReferenceImage { get; set; }
        bool StoreDarkReferenceImage { get; set; }
        bool StoreGainReferenceImage { get; set; }
    }

    public class ReferenceImageSettings : IReferenceImageSettings
    {
        public bool AcquireDarkReferenceImage { get; set; }
        public bool AcquireGainReferenceImage { get; set; }
        public bool StoreDarkReferenceImage { get; set; }
        public bool StoreGainReferenceImage { get; set; }
    }

    /// <summary>The settings of one acquisition on a camera.</summary>
    public class ICameraContext2
    {
        public ICameraContext2(ICameraDetector2 camera)
        {
            Camera = camera;
            ReadoutArea = new RectangleIntClass { left = 0, top = 0, right = camera.SensorSize.width, bottom = camera.SensorSize.height };
            RootStoragePath = (camera as SimulatedCamera)?.StorageRoot ?? string.Empty;
        }

        public ICameraDetector2 Camera { get; }
        public RectangleInt ReadoutArea { get; set; }
        public Iom4AcquisitionRCW.FixedReadoutArea FixedReadoutArea { get; set; } = Iom4AcquisitionRCW.FixedReadoutArea.eFullSensor;
        public Size2DInt Binning { get; set; } = new Size2DIntClass { width = 1, height = 1 };
        public double ExposureTime { get; set; } = 1.0;
        public CameraCorrectionMode CorrectionMode { get; set; } = CameraCorrectionMode.DarkAndGain;
        public CameraAcquisitionMode AcquisitionMode { get; set; } = CameraAcquisitionMode.Snapshot;
        public double Gain { get; set; } = 1.0;
        public bool ElectronCounting { get; set; }
        public bool AlignIntegratedImage { get; set; }
        public bool RecordFinalImage { get; set; } = true;
        public string RecordingLabel { get; set; } = string.Empty;
        public int NumberOfCombinedSubFrames { get; set; } = 1;
        public int StoredSuperResolutionFactor { get; set; } = 1;
        public bool CloseShutterDuringReadout { get; set; }
        public bool CorrelatedDoubleSampling { get; set; }
        public System.Drawing.Size PixelSkipping { get; set; }
        public bool HdrExposure { get; set; }
        public IFractionationType Fractionation { get; set; }
        public IGatanDoseFractionsStorageParameters FractionStorageParameters { get; set; }
        public string RootStoragePath { get; set; } = string.Empty;
        public PipelineSourceClass Output { get; } = new PipelineSourceClass();
        public IReferenceImageSettings ReferenceImageSettings { get; set; } = new ReferenceImageSettings();

        /// <summary>Raised with the name of each fraction file the camera writes.</summary>
        public event Action<string> DataAvailable;

        /// <summary>The fractions the context asks for: the equidistant or varidistant count; EER stores every frame.</summary>
        public int NumberOfFractions =>
            Fractionation is IEquidistantFractionation e ? e.NumberOfFractions
            : Fractionation is IVaridistantFractionation v ? v.Fractions.Count
            : Fractionation is IEerFractionation ? Math.Max(1, (int)Math.Round(ExposureTime / Camera.FrameTime))
            : 1;

        /// <summary>
        /// Writes the fractions of an acquisition (each the image's dose shared out evenly) where the storage parameters
        /// ask: with a recording label (Falcon) one file of all fractions named prefix + label; otherwise (Gatan) one
        /// file per fraction named prefix-NNNN with the format's extension, each reported by DataAvailable.
        /// </summary>
        public IList<string> StoreFractions(RawImage image)
        {
            var files = new List<string>();
            if (FractionStorageParameters == null) return files;
            var folder = System.IO.Path.Combine(RootStoragePath ?? string.Empty, FractionStorageParameters.Path ?? string.Empty);
            System.IO.Directory.CreateDirectory(folder);
            var count = NumberOfFractions;
            var fraction = image.Clone();
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    fraction.SetValue(x, y, image.GetValue(x, y) / count);
            var prefix = FractionStorageParameters.FileNamePrefix ?? string.Empty;
            if (!string.IsNullOrEmpty(RecordingLabel))
            {
                var fileName = System.IO.Path.Combine(folder, prefix + RecordingLabel);
                using (var stream = System.IO.File.Create(fileName + ".part"))
                    for (var i = 0; i < count; i++)
                        Rendario.Imaging.IO.ImageFileWriter.Write(stream, fraction);
                System.IO.File.Delete(fileName);
                System.IO.File.Move(fileName + ".part", fileName);
                files.Add(fileName);
                return files;
            }
            var extension = FractionStorageParameters.FileFormat == ImageFileFormat.Mrc || FractionStorageParameters.FileFormat == ImageFileFormat.MrcStack ? ".mrc"
                : FractionStorageParameters.FileFormat == ImageFileFormat.Emi ? ".emi" : ".tiff";
            for (var i = 1; i <= count; i++)
            {
                var fileName = System.IO.Path.Combine(folder, $"{prefix}-{i:D4}{extension}");
                Rendario.Imaging.IO.ImageFileWriter.Save(fileName, fraction);
                files.Add(fileName);
                DataAvailable?.Invoke(fileName);
            }
            return files;
        }

        /// <summary>
        /// The gain reference an EER recording needs (its frames are stored uncorrected): the camera's gain over the
        /// readout area (1 everywhere), written beside the fractions as prefix + label + ".gain"; returns its name
        /// relative to the storage root.
        /// </summary>
        public string StoreEerGainReference(RawImage image)
        {
            var root = System.IO.Path.GetFullPath(RootStoragePath);
            var fileName = System.IO.Path.Combine(root, FractionStorageParameters.Path ?? string.Empty, (FractionStorageParameters.FileNamePrefix ?? string.Empty) + RecordingLabel + ".gain");
            var gain = image.Clone();
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    gain.SetValue(x, y, 1);
            Rendario.Imaging.IO.ImageFileWriter.Save(fileName, gain);
            return fileName.Substring(root.Length).TrimStart(System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>Brings the settings into the camera's limits; returns whether anything changed.</summary>
        public bool Revise()
        {
            var changed = false;
            var max = Camera.SensorSize;
            var area = ReadoutArea;
            var left = Math.Max(0, Math.Min(area.left, max.width - 1));
            var top = Math.Max(0, Math.Min(area.top, max.height - 1));
            var right = Math.Max(left + 1, Math.Min(area.right, max.width));
            var bottom = Math.Max(top + 1, Math.Min(area.bottom, max.height));
            if (left != area.left || top != area.top || right != area.right || bottom != area.bottom)
            {
                ReadoutArea = new RectangleIntClass { left = left, top = top, right = right, bottom = bottom };
                changed = true;
            }
            var exposure = Math.Max(Camera.MinimumExposureTime, Math.Min(ExposureTime, Camera.MaximumExposureTime));
            if (exposure != ExposureTime) { ExposureTime = exposure; changed = true; }
            if (!Camera.SupportedBinnings.Contains(Binning.width) || Binning.width != Binning.height)
            {
                Binning = new Size2DIntClass { width = 1, height = 1 };
                changed = true;
            }
            return changed;
        }
    }

    /// <summary>A task that acquires one image (or, when continuous, images until stopped) into the context output.</summary>
    public class ICameraTask2
    {
        public ICameraTask2(ICameraDetector2 camera) { Camera = camera; }

        public ICameraDetector2 Camera { get; }
        public ICameraContext2 Context { get; set; }
        public TaskState State { get; private set; } = TaskState.eTaskStateIdle;
        public event Action ExposureFinished;

        public void Start()
        {
            if (Context == null) throw new InvalidOperationException("No camera context is set on the task.");
            if (Camera.InsertionState != DetectorInsertionState.eInserted && Camera.Insertable)
                throw new InvalidOperationException($"Camera {Camera.Name} is not inserted.");
            State = TaskState.eTaskStateRunning;
            var image = Camera.Acquire(Context);
            ExposureFinished?.Invoke();
            var metadata = new Metadata();
            metadata.Detectors.Add(new ImagingDetector { DetectorName = Camera.Name, DarkGainCorrectionType = ImagingDetector_DarkGainCorrectionType.HW_CORRECT });
            metadata.CustomProperties.Set("ExposureTime", Context.ExposureTime);
            Context.StoreFractions(image);
            if (Context.Fractionation is IEerFractionation && !string.IsNullOrEmpty(Context.RecordingLabel))
            {
                // The server names the EER gain reference in the image's metadata.
                metadata.CustomProperties.Set($"Detectors[{Camera.Name}].EerGainReference", Context.StoreEerGainReference(image));
            }
            Context.Output.Push(image, metadata);
            if (Context.AcquisitionMode == CameraAcquisitionMode.Snapshot) State = TaskState.eTaskStateIdle;
        }

        /// <summary>In continuous mode, acquires the next frame.</summary>
        public void NextFrame()
        {
            if (State == TaskState.eTaskStateRunning) Context.Output.Push(Camera.Acquire(Context), new Metadata());
        }

        public void Wait() { }
        public void Stop() => State = TaskState.eTaskStateIdle;
    }

    public interface ICameraDetector2 : ICameraDetectorEvents_Event, IomLegacyRCW.ICameraDetector
    {
        new string Name { get; }
        string CommercialName { get; }
        enCameraLocation Location { get; }
        Size2DInt SensorSize { get; }
        CoordinateFloat PixelSize { get; }
        bool Insertable { get; }
        bool DoseSensitive { get; }
        double InsertionDelay { get; }
        bool IsEnabled { get; }
        bool IsAvailable();
        CameraShutter Shutter { get; set; }
        CameraShutter[] AvailableShutters { get; }
        CameraCorrectionMode[] SupportedCorrectionModes { get; }
        int[] SupportedBinnings { get; }
        double MinimumExposureTime { get; }
        double MaximumExposureTime { get; }
        double FrameTime { get; }
        DetectorInsertionState InsertionState { get; }
        void Enable();
        void Insert();
        void Retract();
        ICameraContext2 CreateContext();
        ICameraTask2 CreateTask();
        RawImage Acquire(ICameraContext2 context);
    }

    public interface ICeta : ICameraDetector2
    {
        RangeInt SupportedNumberOfCombinedSubFramesRange { get; }
    }
    public interface IFalconEC : ICameraDetector2 { }
    public interface IGatanDirectDetectionCamera : ICameraDetector2 { }
    public interface IGatanDirectDetectionCamera3 : IGatanDirectDetectionCamera { }
    public interface IFlucam : ICameraDetector2
    {
        RangeFloat GainRange { get; }
    }

    /// <summary>A simulated camera.</summary>
    public class SimulatedCamera : ICameraDetector2
    {
        private DetectorInsertionState insertionState = DetectorInsertionState.eRetracted;

        public SimulatedCamera(string name, string commercialName, enCameraLocation location, int sensorSize, double pixelSize)
        {
            Name = name;
            CommercialName = commercialName;
            Location = location;
            SensorSize = new Size2DIntClass { width = sensorSize, height = sensorSize };
            PixelSize = new CoordinateFloatClass { x = pixelSize, y = pixelSize };
        }

        public event InsertionStateChangedHandler InsertionStateChanged;

        public string Name { get; }
        public string CommercialName { get; }
        public enCameraLocation Location { get; }
        public Size2DInt SensorSize { get; }
        public CoordinateFloat PixelSize { get; }
        public bool Insertable { get; set; } = true;
        /// <summary>Where the camera's own storage server keeps the files it writes (the fractions of a Falcon or a Ceta-F).</summary>
        public string StorageRoot { get; set; } = new StorageServerWrapper.Shared.StorageServerFactoryMultiCamera().StorageRoot;
        public bool DoseSensitive { get; set; }
        public double InsertionDelay { get; set; } = 0.5;
        public bool IsEnabled { get; private set; }
        public CameraShutter Shutter { get; set; } = CameraShutter.Electronic;
        public CameraShutter[] AvailableShutters { get; set; } = { CameraShutter.Electronic, CameraShutter.Global, CameraShutter.NoShutter };
        public CameraCorrectionMode[] SupportedCorrectionModes { get; set; } = { CameraCorrectionMode.None, CameraCorrectionMode.Dark, CameraCorrectionMode.DarkAndGain };
        public int[] SupportedBinnings { get; set; } = { 1, 2, 4, 8 };
        public double MinimumExposureTime { get; set; } = 0.001;
        public double MaximumExposureTime { get; set; } = 60;
        /// <summary>Seconds per read-out frame.</summary>
        public double FrameTime { get; set; } = 0.004;
        public int ImagesAcquired { get; private set; }

        public DetectorInsertionState InsertionState
        {
            get => insertionState;
            private set { insertionState = value; InsertionStateChanged?.Invoke(value); }
        }

        public bool IsAvailable() => true;
        public void Enable() => IsEnabled = true;
        public void Insert() => InsertionState = DetectorInsertionState.eInserted;
        public void Retract() => InsertionState = DetectorInsertionState.eRetracted;
        public ICameraContext2 CreateContext() => new ICameraContext2(this);
        public ICameraTask2 CreateTask() => new ICameraTask2(this);

        /// <summary>Acquires an image of the context's readout area and binning from the simulated specimen.</summary>
        public RawImage Acquire(ICameraContext2 context)
        {
            context.Revise();
            var area = context.ReadoutArea;
            var binning = context.Binning.width;
            var width = (area.right - area.left) / binning;
            var height = (area.bottom - area.top) / binning;
            var image = new RawImage(new RawImage.DescriptorData(width, height, 16, RawImage.Encoding.UNSIGNED), RawImage.Access.WRITE);
            MicroscopeStub.SimulatedSpecimen.Render(image, area.left, area.top, binning, PixelSize.x, context.ExposureTime);
            ImagesAcquired++;
            return image;
        }
    }

    public class SimulatedCeta : SimulatedCamera, ICeta
    {
        public RangeInt SupportedNumberOfCombinedSubFramesRange { get; } = new RangeIntClass { begin = 1, end = 40 };

        public SimulatedCeta(string name) : base(name, "Ceta", enCameraLocation.BottomMount, 4096, 14e-6) { }
    }

    public class SimulatedFalcon : SimulatedCamera, IFalconEC
    {
        public SimulatedFalcon(string name, string commercialName = "Falcon 4i") : base(name, commercialName, enCameraLocation.BottomMount, 4096, 14e-6)
        {
            DoseSensitive = true;
        }
    }

    public class SimulatedBioQuantum : SimulatedCamera, IGatanDirectDetectionCamera3
    {
        public SimulatedBioQuantum(string name) : base(name, "K3", enCameraLocation.BottomMount, 4096, 5e-6) { DoseSensitive = true; }
    }

    public class SimulatedFlucam : SimulatedCamera, IFlucam
    {
        public RangeFloat GainRange { get; } = new RangeFloatClass { begin = 1, end = 16 };

        public SimulatedFlucam(string name) : base(name, "Flucam", enCameraLocation.Primary, 1024, 20e-6) { Insertable = false; }
    }

    public sealed class CmosProtector : ICmosProtector
    {
        public enCmosProtectorState State { get; set; } = enCmosProtectorState.Open;
        public enCmosProtectorState GetState() => State;
    }
}
