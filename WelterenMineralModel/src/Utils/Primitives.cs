using System;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{
    /// <summary>
    /// An energy or voltage in kilo(electron)volts.
    /// </summary>
    public class VoltageKv : StronglyTypedDouble<VoltageKv>
    {
        public override string ToString()
        {
            return $"{Math.Round(Value, 4)} kV";
        }

        /// <summary>
        /// A voltage given as a plain number of kV (as the detector calibration holds it); null stays null.
        /// </summary>
        public static implicit operator VoltageKv(double? kv) => kv == null ? null : Create(kv.Value);

        public VoltageKv Abs() => Create(Math.Abs(Value));
    }

    /// <summary>
    /// The side length of one image pixel in microns.
    /// </summary>
    public class MicronsPerPixel : StronglyTypedDouble<MicronsPerPixel>
    {
        public override string ToString()
        {
            return $"{Math.Round(Value, 4)} um/px";
        }

        /// <summary>A length in pixels as microns.</summary>
        public static LengthMicrons operator *(double pixels, MicronsPerPixel micronsPerPixel)
        {
            return LengthMicrons.Create(pixels * micronsPerPixel.Value);
        }

        /// <summary>A length in microns as pixels.</summary>
        public static double operator /(LengthMicrons length, MicronsPerPixel micronsPerPixel)
        {
            return length.Value / micronsPerPixel.Value;
        }
    }
}
