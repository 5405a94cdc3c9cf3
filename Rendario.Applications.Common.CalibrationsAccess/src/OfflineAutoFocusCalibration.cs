/*
 * Supplies fixed autofocus calibration answers that need no instrument. Every query ignores its
 * context and inputs and returns a constant. Both write methods drop what they receive, so later
 * reads never change. OfflineCalibrations creates it without a parent service, because nothing
 * here reaches other calibrations.
 */
using System.Drawing;
using Common.Quantities;
using Rendario.Applications.Common.CalibrationsAccess;

namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    using System;

    internal class OfflineAutoFocusCalibration : IAutofocusCalibration, IAutofocusCalibrationWrite
    {
        public OfflineAutoFocusCalibration()
        {
        }

        /// <summary>
        /// Ignores the astigmatism values and returns the unit x offset (1, 0), so every input
        /// gives the same stigmator step.
        /// </summary>
        public SizeF AstigmatismToStigmatorOffset(MicroscopeImagingContext context, double astigmatism, double astigmatismAngle)
        {
            return new SizeF(1, 0);
        }

        public SizeF GetBeamTiltVector(MicroscopeImagingContext context)
        {
            return new SizeF(1, 0);
        }

        /// <summary>
        /// The two tilt vectors are the x and y unit vectors, (1, 0) and (0, 1), so together they
        /// span both axes. The first matches the vector GetBeamTiltVector returns.
        /// </summary>
        public void GetBeamTiltVectors(MicroscopeImagingContext context, out SizeF beamTilt1, out SizeF beamTilt2)
        {
            beamTilt1 = new SizeF(1, 0);
            beamTilt2 = new SizeF(0, 1);
        }

        /// <summary>
        /// Returns the clock time of each call, so the calibration always appears freshly made.
        /// </summary>
        public DateTime GetCalibrationDate(MicroscopeImagingContext context, AutoFocusCalibrationType calibrationType)
        {
            return DateTime.Now;
        }

        public double GetDefaultBeamTiltStep(MicroscopeImagingContext context)
        {
            return 0.0;
        }

        public double GetEucentricCorrectionCalibration(MicroscopeImagingContext context)
        {
            return 0.0;
        }

        public double GetEucentricCorrectionCalibration()
        {
            return 0.0;
        }

        /// <summary>
        /// Reports a defocus of 10 with zero angular error for any image shift, including a zero
        /// shift.
        /// </summary>
        public double ImageShiftToDefocus(MicroscopeImagingContext context, SizeF imageShift, out double angularError)
        {         
            angularError = 0.0;
            return 10.0;
        }

        public void ImageShiftToDefocusAndAstigmatism(MicroscopeImagingContext context, SizeF imageShift1, SizeF imageShift2, out double defocus, out double astigmatism, out double astigmatismAngle, out double angularError)
        {
            defocus = 0.0;
            astigmatism = 0.0;
            astigmatismAngle = 0.0;
            angularError = 0.0;
        }

        /// <summary>
        /// Both overloads report calibrated for every context and calibration type.
        /// </summary>
        public bool IsCalibrated(MicroscopeImagingContext context, AutoFocusCalibrationType calibrationType)
        {
            return true;
        }

        public bool IsCalibrated(MicroscopeImagingContext context)
        {
            return true;
        }

        /// <summary>
        /// Both write methods discard the supplied matrices and values, and no later read reflects
        /// them.
        /// </summary>
        public void WriteAutofocusCalibration(MicroscopeImagingContext context, double refShiftToDefocus, Matrix2x2 calibratedBeamTilt, Matrix2x2 refAstigmatismToCoils)
        {
        }

        public void WriteEucentricCorrectionCalibration(double z)
        {
        }
    }
}
