// The OMP interface layer: shared acquisition settings, fractionation and storage types, and the helpers the camera
// code calls (range comparison, shuttering from shared settings, dose, storage space).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;

namespace Rendario.SharedObjects
{
    /// <summary>Acquisition settings shared between the application and the instrument layer.</summary>
    public class Acquisition
    {
        public CameraSettings Camera { get; } = new CameraSettings();
        public ScanSettingsData ScanSettings { get; set; } = new ScanSettingsData();
        public class ScanSettingsData { public Rendario.Applications.Common.Omp.Interface.IResolution Resolution { get; set; } }

        public class CameraSettings
        {
            public string Name { get; set; }
            public Point Binning { get; set; } = new Point(1, 1);
            public Rectangle ReadoutArea { get; set; }
            public double ExposureTime { get; set; }
            public double PreExposureTime { get; set; }
            public double PreExposurePauseTime { get; set; }
            public bool PreExposureSupported { get; set; }
            public Dictionary<string, object> CameraSpecificInput { get; } = new Dictionary<string, object>();
        }
    }
}

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>Compares doubles with a tolerance.</summary>
    public static class RangeComparer
    {
        public const double DefaultTolerance = 1e-9;

        public static int Compare(double x, double y, double tolerance = DefaultTolerance)
            => Math.Abs(x - y) <= tolerance ? 0 : x.CompareTo(y);
    }

    public interface IEerFractionation : IFractionationType { }

    public interface IDoseFractionDefinition
    {
        int StartFrameNumber { get; }
        int EndFrameNumber { get; }
    }

    /// <summary>A fraction of frames StartFrameNumber..EndFrameNumber, one-based and inclusive.</summary>
    public class DoseFractionDefinition : IDoseFractionDefinition
    {
        public DoseFractionDefinition(int startFrameNumber, int endFrameNumber)
        {
            StartFrameNumber = startFrameNumber;
            EndFrameNumber = endFrameNumber;
        }

        public int StartFrameNumber { get; }
        public int EndFrameNumber { get; }
        public override bool Equals(object obj) => obj is IDoseFractionDefinition d && d.StartFrameNumber == StartFrameNumber && d.EndFrameNumber == EndFrameNumber;
        public override int GetHashCode() => StartFrameNumber * 397 ^ EndFrameNumber;
    }

    public class EquidistantFractionation : IEquidistantFractionation
    {
        public bool Enabled => NumberOfFractions > 0;
        public int NumberOfFractions { get; private set; }
        public void SetNumberOfFractions(int numberOfFractions) => NumberOfFractions = numberOfFractions;
    }

    public class VaridistantFractionation : IVaridistantFractionation
    {
        public IEnumerable<IDoseFractionDefinition> DoseFractions { get; set; } = new List<IDoseFractionDefinition>();
        public bool Enabled => DoseFractions.Any();
        public int NumberOfFractions => DoseFractions.Count();

        public IVaridistantFractionation Clone() => new VaridistantFractionation { DoseFractions = DoseFractions.ToList() };
    }

    /// <summary>Electron event recording: the camera stores every event; the fractions are made when the file is read.</summary>
    public class EerFractionation : IEerFractionation
    {
        public bool Enabled => true;
        public int NumberOfFractions => 0;
    }

    public class ImageStorageParameters : IImageStorageParameters
    {
        public ImageStorageParameters() { }

        public ImageStorageParameters(string path, string fileNamePrefix, ImageFileFormat fileFormat, DoseFractionationOutputFormat doseFractionationOutputFormat)
        {
            Path = path;
            FileNamePrefix = fileNamePrefix;
            FileFormat = fileFormat;
            DoseFractionationOutputFormat = doseFractionationOutputFormat;
        }

        public string Path { get; set; }
        public string FileNamePrefix { get; set; }
        public ImageFileFormat FileFormat { get; set; }
        public DoseFractionationOutputFormat DoseFractionationOutputFormat { get; set; }
        public bool StoreDarkReferenceImage { get; set; }
        public bool StoreGainReferenceImage { get; set; }
        public bool AcquireDarkReferenceImage { get; set; }
        public bool AcquireGainReferenceImage { get; set; }
    }

    /// <summary>Storage parameters of files that go to the data management platform through the camera offload service.</summary>
    public class DMPImageStorageParameters : ImageStorageParameters, IDMPImageStorageParameters
    {
        public string AcquisitionRunId { get; set; }
        public bool RegisterAtDMP { get; set; }
    }
}

namespace Rendario.Applications.Common.Omp.Interface.Types
{
    public class ReferenceImageSettings : IReferenceImageSettings
    {
        public bool AcquireDarkReferenceImage { get; set; }
        public bool AcquireGainReferenceImage { get; set; }
        public bool StoreDarkReferenceImage { get; set; }
        public bool StoreGainReferenceImage { get; set; }
    }
}

namespace Rendario.Applications.Common.Omp.Interface.Interface
{
    public interface IReferenceImageSettings
    {
        bool AcquireDarkReferenceImage { get; set; }
        bool AcquireGainReferenceImage { get; set; }
        bool StoreDarkReferenceImage { get; set; }
        bool StoreGainReferenceImage { get; set; }
    }

    /// <summary>Creates the OMP detector for a detector of the server; null for one it does not handle.</summary>
    public interface IDetectorFactory<out TDetector>
    {
        TDetector CreateDetector(object iomDetector);
    }

    public interface ICameraDetectorFactory : IDetectorFactory<ICameraDetector> { }
}

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    using Rendario.SharedObjects;

    public static class CameraAcqParamsExtensions
    {
        /// <summary>
        /// Shared settings that ask for a pre-exposure (or a pause before it) need manual shuttering; it is chosen when
        /// the camera supports it. Otherwise the current mode stays.
        /// </summary>
        public static ShutteringMode OverwriteShutteringMode(Acquisition acquisitionSettings, ShutteringMode current, IList<ShutteringMode> supported)
        {
            var wantsPreExposure = acquisitionSettings.Camera.PreExposureTime > 0 || acquisitionSettings.Camera.PreExposurePauseTime > 0;
            return wantsPreExposure && supported != null && supported.Contains(ShutteringMode.Manual) ? ShutteringMode.Manual : current;
        }
    }

    /// <summary>Dose of an image in electrons per pixel, from its mean counts and the camera's conversion factor.</summary>
    public static class Dose
    {
        /// <summary>The metadata property holding the counts one electron gives.</summary>
        public const string CountsPerElectron = "CountsPerElectron";

        public static double? CalculateForCeta(Rendario.Common.gen.Metadata.IMetadata metadata, Rendario.Imaging.RawImage image, string cameraName)
            => Calculate(metadata, image);

        public static double? CalculateForFalcon(Rendario.Common.gen.Metadata.IMetadata metadata, Rendario.Imaging.RawImage image, string cameraName)
            => Calculate(metadata, image);

        private static double? Calculate(Rendario.Common.gen.Metadata.IMetadata metadata, Rendario.Imaging.RawImage image)
        {
            var factor = metadata?.CustomProperties.Find(CountsPerElectron)?.Value as double?;
            if (factor == null || factor <= 0 || image == null) return null;
            double sum = 0;
            for (var y = 0; y < image.Descriptor.Height; y++)
                for (var x = 0; x < image.Descriptor.Width; x++)
                    sum += image.GetPixel16(x, y);
            return sum / (image.Descriptor.Width * (double)image.Descriptor.Height) / factor.Value;
        }
    }

    public static class FractionatingUtil
    {
        /// <summary>Bytes the fractions of an acquisition take: frames x readout pixels x bytes per pixel.</summary>
        public static long NeededStorageSpace(ICameraAcqParams acqParams, int bytesPerPixel)
        {
            var area = acqParams.Readout.Area;
            var binning = acqParams.Readout.Binning;
            var pixels = (long)(area.Width / Math.Max(1, binning.X)) * (long)(area.Height / Math.Max(1, binning.Y));
            var frames = acqParams is IFractionatingParams fractionating ? Math.Max(1, fractionating.NumberOfFrames) : 1L;
            return frames * pixels * bytesPerPixel;
        }

        /// <summary>The file the offload job writes: the acquisition id under the fraction storage path.</summary>
        public static string GetOffloadJobFileName(this IFractionatingParams fracAcqParams, string acquisitionId)
            => System.IO.Path.Combine(fracAcqParams.FractionStorageParameters?.Path ?? string.Empty,
                                      (fracAcqParams.FractionStorageParameters?.FileNamePrefix ?? string.Empty) + acquisitionId);
    }
}

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    public static class MultiSegmentUtils
    {
        /// <summary>The id of the scan output of one segment of a multi-segment detector.</summary>
        public static string GenerateContextId(string detectorName, string segmentName) => $"{detectorName}-{segmentName}";
    }
}

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    /// <summary>Comparison of measured values with a relative tolerance.</summary>
    public static class Compare
    {
        public const double RelativeTolerance = 1e-9;

        /// <summary>0 when a and b are equal within the tolerance, otherwise -1 or 1 as a is smaller or larger.</summary>
        public static int Double(double a, double b)
        {
            var scale = System.Math.Max(System.Math.Abs(a), System.Math.Abs(b));
            if (System.Math.Abs(a - b) <= RelativeTolerance * System.Math.Max(scale, 1e-300))
            {
                return 0;
            }
            return a < b ? -1 : 1;
        }
    }
}
