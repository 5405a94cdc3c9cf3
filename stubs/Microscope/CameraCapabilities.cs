// Stands in for the camera-capabilities objects of the microscope server (Iom4AcquisitionRCW) on the simulated cameras
// that offer them (a Ceta-F): the camera is an acquisition factory whose acquisition modes (single acquisition, dose
// fraction recording, dose fraction preview) keep their parameters, exposure, fractionation and recording settings,
// acquire the simulated specimen into their output when started, write the fractions as one stacked file and show
// single fractions for the preview.
using System;
using System.Collections.Generic;
using System.Linq;
using Iom4AcquisitionRCW;
using Rendario.Common.gen;
using Rendario.Common.gen.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.gen.Pipeline;

namespace IomAcquisitionCameraRCW
{
    /// <summary>A Ceta with camera capabilities (a Ceta-F).</summary>
    public class SimulatedCapCeta : SimulatedCeta, IAcquisitionFactory
    {
        public SimulatedCapCeta(string name) : base(name) { }

        public IDictionary<Guid, bool> SupportsAcquisitionMode { get; } = new Dictionary<Guid, bool>
        {
            [typeof(ISingleAcquisition).GUID] = true,
            [typeof(IDoseFractionRecording).GUID] = true,
            [typeof(IDoseFractionPreview).GUID] = true,
        };

        public object CreateAcquisitionMode(ref Guid interfaceId)
        {
            if (interfaceId == typeof(IDoseFractionPreview).GUID) return new SimulatedDoseFractionPreviewMode(this);
            if (interfaceId == typeof(IDoseFractionRecording).GUID) return new SimulatedDoseFractionRecordingMode(this);
            if (interfaceId == typeof(ISingleAcquisition).GUID) return new SimulatedAcquisitionMode(this);
            throw new ArgumentException($"Acquisition mode {interfaceId} is not supported by {Name}.");
        }
    }
}

namespace Iom4AcquisitionRCW
{
    using IomAcquisitionCameraRCW;

    /// <summary>A single acquisition: camera parameters, time-based exposure, output and control.</summary>
    public class SimulatedAcquisitionMode : ISingleAcquisition, ICameraParameters, IParameterValidation, IExposureSettings, IAcquisitionOutput, IAcquisitionControl
    {
        private readonly PipelineSourceClass output = new PipelineSourceClass();

        public SimulatedAcquisitionMode(SimulatedCamera camera)
        {
            Camera = camera;
            Exposure = new TimeBasedExposure(camera);
        }

        public SimulatedCamera Camera { get; }
        public TimeBasedExposure Exposure { get; }
        /// <summary>The integrated image of the last acquisition.</summary>
        public RawImage Image { get; private set; }

        // ICameraParameters
        public int CorrectionMode { get; set; } = (int)ImageCorrectionMode.eFlatFieldCorrection;
        public Size2DInt PixelBinning { get; set; } = new Size2DIntClass { width = 1, height = 1 };
        public int ReadoutArea { get; set; } = (int)FixedReadoutArea.eFullSensor;
        public IList<Size2DInt> SupportedPixelBinningValues => Camera.SupportedBinnings.Select(b => (Size2DInt)new Size2DIntClass { width = b, height = b }).ToList();
        public bool get_SupportsCorrectionMode(int correctionMode) => Enum.IsDefined(typeof(ImageCorrectionMode), correctionMode);
        public bool get_SupportsFixedReadoutArea(int readoutArea) => readoutArea != (int)FixedReadoutArea.eUserDefined;

        /// <summary>Brings binning and exposure time into the camera's limits; returns whether anything changed.</summary>
        public bool Revise()
        {
            var changed = false;
            if (!Camera.SupportedBinnings.Contains(PixelBinning.width) || PixelBinning.width != PixelBinning.height)
            {
                PixelBinning = new Size2DIntClass { width = 1, height = 1 };
                changed = true;
            }
            var exposure = Math.Max(Camera.MinimumExposureTime, Math.Min(Exposure.ExposureTime, Camera.MaximumExposureTime));
            if (exposure != Exposure.ExposureTime)
            {
                Exposure.ExposureTime = exposure;
                changed = true;
            }
            return changed;
        }

        // IExposureSettings
        public IDictionary<Guid, bool> SupportsExposureSetting { get; } = new Dictionary<Guid, bool> { [typeof(IExposureSettingsTimeBased).GUID] = true };

        public object CreateExposureSettings(Guid interfaceId) => interfaceId == typeof(IExposureSettingsTimeBased).GUID
            ? Exposure
            : throw new ArgumentException($"Exposure settings {interfaceId} are not supported.");

        // IAcquisitionOutput
        public object Output => output;

        // IAcquisitionControl
        public AcquisitionState State { get; private set; } = AcquisitionState.eIdle;

        /// <summary>Acquires the readout area (full, a quarter or an eighth of the sensor side, centred) into the output.</summary>
        public object Start()
        {
            State = AcquisitionState.eAcquiring;
            var sensor = Camera.SensorSize.width;
            var side = ReadoutArea == (int)FixedReadoutArea.eQuarterSensor ? sensor / 4 : ReadoutArea == (int)FixedReadoutArea.eEighthSensor ? sensor / 8 : sensor;
            var context = Camera.CreateContext();
            var offset = (sensor - side) / 2;
            context.ReadoutArea = new RectangleIntClass { left = offset, top = offset, right = offset + side, bottom = offset + side };
            context.Binning = new Size2DIntClass { width = PixelBinning.width, height = PixelBinning.height };
            context.ExposureTime = Exposure.ExposureTime;
            Image = Camera.Acquire(context);
            var tracker = new Tracker(Store(Image));
            var metadata = new Metadata();
            metadata.Detectors.Add(new ImagingDetector { DetectorName = Camera.Name, DarkGainCorrectionType = ImagingDetector_DarkGainCorrectionType.HW_CORRECT });
            metadata.CustomProperties.Set("ExposureTime", Exposure.ExposureTime);
            output.Push(Image, metadata);
            State = AcquisitionState.eIdle;
            return tracker;
        }

        /// <summary>A single acquisition stores no files.</summary>
        protected virtual string[] Store(RawImage image) => new string[0];

        /// <summary>Shows one image in the output (the preview of a fraction).</summary>
        protected void Show(RawImage image) => output.Push(image, new Metadata());

        public void Stop() => State = AcquisitionState.eIdle;
        public void Abort() => State = AcquisitionState.eIdle;
    }

    public sealed class TimeBasedExposure : IExposureSettingsTimeBased
    {
        private readonly SimulatedCamera camera;

        public TimeBasedExposure(SimulatedCamera camera) { this.camera = camera; }

        public double ExposureTime { get; set; } = 1.0;
        public object EstimatedFrameTime => camera.FrameTime;
        public RangeFloat SupportedExposureTimeRange => new RangeFloatClass { begin = camera.MinimumExposureTime, end = camera.MaximumExposureTime };
    }

    /// <summary>A dose fraction recording: the fractionation (equidistant or all frames) and where the fractions go.</summary>
    public class SimulatedDoseFractionRecordingMode : SimulatedAcquisitionMode, IDoseFractionRecording, IDoseFractionation
    {
        public SimulatedDoseFractionRecordingMode(SimulatedCamera camera) : base(camera) { }

        public Fractions Fractionation { get; private set; }

        // IDoseFractionRecording
        public string FilenamePrefix { get; set; } = "fractions";
        public string RelativePath { get; set; } = string.Empty;
        public bool SaveIntegratedImage { get; set; }
        public bool SupportSavingIntegratedImage => true;

        // IDoseFractionation
        public bool get_SupportsFractionType(ref Guid interfaceId) => interfaceId == typeof(IEquidistantFractions).GUID || interfaceId == typeof(IAllFramesAsFractions).GUID;

        public object CreateFractionType(Guid interfaceId)
        {
            if (!get_SupportsFractionType(ref interfaceId)) throw new ArgumentException($"Fractionation {interfaceId} is not supported by {Camera.Name}.");
            return Fractionation = new Fractions(this, interfaceId == typeof(IAllFramesAsFractions).GUID);
        }

        public int NumberOfFrames => Math.Max(1, (int)Math.Round(Exposure.ExposureTime / Camera.FrameTime));

        /// <summary>The dose of the image shared out evenly over the fractions.</summary>
        public RawImage Fraction(RawImage image)
        {
            var count = Fractionation?.Count ?? 1;
            var fraction = image.Clone();
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    fraction.SetValue(x, y, image.GetValue(x, y) / count);
            return fraction;
        }

        /// <summary>Writes the fractions as one stacked file under the camera's storage: RelativePath/FilenamePrefix.ext.</summary>
        protected override string[] Store(RawImage image)
        {
            if (Fractionation == null) return new string[0];
            var folder = System.IO.Path.Combine(Camera.StorageRoot ?? string.Empty, RelativePath ?? string.Empty);
            System.IO.Directory.CreateDirectory(folder);
            var format = (OutputFileFormat)Fractionation.FileFormat;
            var extension = format == OutputFileFormat.eTiffEer ? ".eer" : format == OutputFileFormat.eDm4 ? ".dm4"
                : format == OutputFileFormat.eMrcUncompressed || format == OutputFileFormat.eMrcPacked ? ".mrc" : ".tiff";
            var fileName = System.IO.Path.Combine(folder, FilenamePrefix + extension);
            var fraction = Fraction(image);
            using (var stream = System.IO.File.Create(fileName))
                for (var i = 0; i < Fractionation.Count; i++)
                    Rendario.Imaging.IO.ImageFileWriter.Write(stream, fraction);
            return new[] { fileName };
        }
    }

    /// <summary>A dose fraction recording whose fractions can be viewed one by one while it runs.</summary>
    public sealed class SimulatedDoseFractionPreviewMode : SimulatedDoseFractionRecordingMode, IDoseFractionPreview
    {
        public SimulatedDoseFractionPreviewMode(SimulatedCamera camera) : base(camera) { }

        public object CreatePreviewSettings(Guid settingsInterfaceId) => new PreviewSettings();

        public void ViewSingle(IDoseFractionPreviewSettings settings, int frameNr)
        {
            if (Image == null) throw new InvalidOperationException("No fractions were acquired.");
            if (frameNr < 0 || frameNr >= (Fractionation?.Count ?? 1)) throw new ArgumentOutOfRangeException(nameof(frameNr));
            Show(Fraction(Image));
        }

        private sealed class PreviewSettings : IDoseFractionPreviewSettings { }
    }

    /// <summary>The fractionation of a recording: its limits and the recording format.</summary>
    public sealed class Fractions : IEquidistantFractions, IAllFramesAsFractions, IDoseFractionTypeLimits, IDoseFractionRecordingFormat
    {
        private readonly SimulatedDoseFractionRecordingMode mode;
        private readonly bool allFrames;

        public Fractions(SimulatedDoseFractionRecordingMode mode, bool allFrames) { this.mode = mode; this.allFrames = allFrames; }

        public int Count => allFrames ? mode.NumberOfFrames : Math.Max(1, NumberOfFractions);
        public int NumberOfFractions { get; set; } = 1;
        public int MaximumNumberOfFractions => mode.NumberOfFrames;
        public int FractionIncrementSize => 1;
        public int NumberOfFrames => mode.NumberOfFrames;
        public int FileFormat { get; set; } = (int)OutputFileFormat.eMrcUncompressed;
        public IDictionary<int, bool> SupportsFileFormat { get; } = Enum.GetValues(typeof(OutputFileFormat)).Cast<int>().ToDictionary(f => f, f => true);
        public bool SaveCorrectedImages { get; set; } = true;
        public bool SaveReferenceImages { get; set; }
        public bool SupportSavingReferenceImages => true;
        public bool SupportsCorrectionChoice => false;
    }

    /// <summary>Follows an acquisition that has ended: its files are written.</summary>
    public sealed class Tracker : IAcquisitionControlTracker, IJobProgress, IDoseFractionPreviewTracker
    {
        public Tracker(string[] outputFiles) { OutputFiles = outputFiles; }

        public JobState State => JobState.JobStateCompleted;
        public string[] OutputFiles { get; }
        public long TotalBytesToTransfer => OutputFiles.Sum(f => new System.IO.FileInfo(f).Length);
        public long TotalBytesTransferred => TotalBytesToTransfer;
        public void WaitForCompleted() { }
        public void WaitForPreview() { }
    }
}
