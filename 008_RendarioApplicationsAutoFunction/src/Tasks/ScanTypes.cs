// Scan settings the STEM autofunctions hand to the instrument layer (026), which defines their
// interfaces.
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.Applications.Common.Omp.Interface
{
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

        public RectangleF? SelectedScanArea { get; set; }

        public Rendario.Imaging.gen.Scanning.SynchronizationSourceType? SelectedScanSyncMethod { get; set; }

        public IDictionary<string, IEnumerable<string>> EnabledSegmentNames { get; set; }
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

        public string CommercialName => Name;

        public Detector Id { get; set; }

        public DetectorType Type => DetectorType.Stem;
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
