using Rendario.Applications.WelterenMineral.Utils;
using Welteren.Math;

namespace Welteren.MathLib
{
    /// <summary>
    /// This class creates a polynomial BSE curve that gets passed an input, and provides us 
    /// back a value clamped between 0-100
    /// </summary>
    public class BseCalibrationCurve : PolynomialCurve, IBseCalibrationCurve
    {
        internal BseCalibrationCurve(double[] x, double[] y, int polynomialOrder ) 
        : base(x, y, polynomialOrder)
        {

        }

        /// <summary>
        /// The 8-bit value is converted to a percent, put through the fitted polynomial, clamped,
        /// and converted back to 8 bits.
        /// </summary>
        public byte GetCalibratedBse8Bit(byte measuredBse)
        {
            double measuredBsePercent = DoublePercentage.From8Bit(measuredBse);
            var calibrationValue = Evaluate(measuredBsePercent);

            // Clamp the values to their corresponding minimum/maximum values if we're out of bounds
            calibrationValue = calibrationValue < 0 ? 0 : calibrationValue;
            // The polynomial can overshoot outside the fitted points. For example, a result of 104
            // becomes 100 and -3 becomes 0, so the conversion back always gets a value in 0 to
            // 100.
            calibrationValue = calibrationValue > 100 ? 100 : calibrationValue;

            return DoublePercentage.To8Bit(calibrationValue);
        }

        /// <summary>
        /// This is the same as the 8-bit path, but at 16-bit resolution.
        /// </summary>
        public ushort GetCalibratedBse16Bit(ushort measuredBse)
        {
            double measuredBsePercent = DoublePercentage.From16Bit(measuredBse);
            var calibrationValue = Evaluate(measuredBsePercent);

            // Clamp the values to their corresponding minimum/maximum values if we're out of bounds
            calibrationValue = calibrationValue < 0 ? 0 : calibrationValue;
            calibrationValue = calibrationValue > 100 ? 100 : calibrationValue;

            return DoublePercentage.To16Bit(calibrationValue);
        }
    }
}
