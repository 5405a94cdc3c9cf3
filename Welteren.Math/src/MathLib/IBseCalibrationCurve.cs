/*
 * Converts a measured BSE reading to calibrated values at 8-bit or 16-bit depth.
 */
namespace Welteren.MathLib
{
    public interface IBseCalibrationCurve
    {
        byte GetCalibratedBse8Bit(byte measuredBse);

        ushort GetCalibratedBse16Bit(ushort measuredBse);
    }
}
