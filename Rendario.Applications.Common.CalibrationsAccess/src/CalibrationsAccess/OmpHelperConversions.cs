using System;
using System.Drawing;
using System.Linq;

namespace Rendario.Applications.Common.Omp.Interface.HelperClasses
{
    /// <summary>
    /// Conversions between scan settings and the binning the calibrations use.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// The STEM binning of a scan resolution: the largest supported scanning resolution divided
        /// by the given one, per axis. For example, 4096 x 4096 over 1024 x 512 gives 4 x 8.
        /// </summary>
        public static Size GetSTEMBinning(IResolution resolution)
        {
            var supportedResolutions = OmpFactory.Instrument.Acquisition.GetSupportedScanningResolutions().ToList();
            if (supportedResolutions.Count == 0 || resolution == null || resolution.X <= 0 || resolution.Y <= 0)
            {
                throw new ArgumentException("No scanning resolution to derive the binning from.");
            }

            var maxX = supportedResolutions.Max(r => r.X);
            var maxY = supportedResolutions.Max(r => r.Y);
            return new Size((int)Math.Round((double)maxX / resolution.X), (int)Math.Round((double)maxY / resolution.Y));
        }
    }
}
