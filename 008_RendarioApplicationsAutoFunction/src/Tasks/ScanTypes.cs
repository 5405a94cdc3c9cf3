// Scan settings the STEM autofunctions hand to the instrument layer. Listed for joining with the
// OMP interface layer (026) should it define the same names.
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Common.Omp.Interface
{
    /// <summary>
    /// The image size of a raster scan, as a fraction of the largest scanning resolution (4K),
    /// which the binning then divides. ImageSizeFourK, the name the autofunctions use, is the
    /// full 4K raster.
    /// </summary>
    public enum RasterScanImageSize
    {
        Full,
        Half,
        Quarter,
        ImageSizeFourK = Full
    }

    /// <summary>
    /// One raster scan: dwell time per pixel in seconds, binning, image size and an optional
    /// sub-area.
    /// </summary>
    public class RasterScanParams : IRasterScanParams
    {
        public RasterScanParams(double dwellTime, int binning, RasterScanImageSize size)
        {
            DwellTime = dwellTime;
            Binning = binning;
            Size = size;
        }

        public double DwellTime { get; set; }

        public int Binning { get; set; }

        public RasterScanImageSize Size { get; set; }

        public Rectangle? SelectedScanArea { get; set; }
    }
}

namespace Rendario.SharedObjects
{
    /// <summary>
    /// A scanning (STEM) detector, named as the instrument names it.
    /// </summary>
    public class ScanningDetector : IScanningDetector
    {
        public string Name { get; set; }
    }
}

namespace Rendario.Applications.Common.Types
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// The value in micro units, e.g. 2e-6 s gives 2 µs.
        /// </summary>
        public static double ToMicro(this double value)
        {
            return value * 1e6;
        }
    }
}
