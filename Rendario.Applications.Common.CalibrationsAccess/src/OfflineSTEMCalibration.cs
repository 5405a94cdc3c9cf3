/*
 * Answers every STEM calibration query with fixed values that ignore the imaging context:
 * magnification 1.0, always calibrated, never certified.
 */
using System;
using System.Drawing;

// ReSharper disable once CheckNamespace
namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    internal class OfflineSTEMCalibration : OfflineCalibrationBase, ISTEMCalibration
    {
        public OfflineSTEMCalibration(ICalibrationService parent) : base(parent)
        {
        }

        public double GetActualMagnificaton()
        {
            return 1.0;
        }

        public bool IsCalibrated(MicroscopeImagingContext context)
        {
            return true;
        }

        /// <summary>
        /// Beam shift comes back unchanged as the image shift, a one-to-one mapping.
        /// </summary>
        public SizeF ConvertBeamShiftToImageShift(MicroscopeImagingContext context, SizeF beamShiftVector)
        {
            return beamShiftVector;
        }

        public bool IsCertified(MicroscopeImagingContext context)
        {
            return false;
        }

        public DateTime GetCalibrationDate(MicroscopeImagingContext context)
        {
            // Each call reads the current local time anew, so two calls can differ.
            return DateTime.Now;
        }
    }
}
