/*
 * Converts STEM acquisition enums between the IOM STEM COM interop types and OMP. Both sides are
 * fully qualified because each namespace declares OffsetMode and StemDetectorBitDepth under the
 * same names. Offset mode converts toward OMP only, while detector bit depth converts both ways,
 * and the two bit-depth methods are exact inverses over the 8-bit and 16-bit values. Unmatched
 * values throw ArgumentOutOfRangeException carrying the value.
 */
using Rendario.Applications.Common.Omp.Interface;
using IomAcquisitionStemRCW;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the IOM's STEM Acquisition module.
    /// </summary>
    public static class AcquisitionStemConversions
    {

        /// <summary>
        /// Only the user and automatic modes convert; any other IOM value throws rather than
        /// defaulting to one of them.
        /// </summary>
        public static Rendario.Applications.Common.Omp.Interface.OffsetMode ToOmpOffsetMode(this IomAcquisitionStemRCW.OffsetMode offsetMode)
        {
            switch (offsetMode)
            {
                case IomAcquisitionStemRCW.OffsetMode.eUserOffsetMode:
                    return Rendario.Applications.Common.Omp.Interface.OffsetMode.UserOffsetMode;
                case IomAcquisitionStemRCW.OffsetMode.eAutoOffsetMode:
                    return Rendario.Applications.Common.Omp.Interface.OffsetMode.AutoOffsetMode;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(offsetMode), offsetMode, null);
            }
        }

        public static Rendario.Applications.Common.Omp.Interface.StemDetectorBitDepth ToOmpStemDetectorBitDepth(this IomAcquisitionStemRCW.StemDetectorBitDepth stemDetectorBitDepth)
        {
            switch (stemDetectorBitDepth)
            {
                // The IOM 8-bit depth becomes StemDetectorBitDepth8Bit and the 16-bit depth
                // becomes StemDetectorBitDepth16Bit; no other depth is accepted.
                case IomAcquisitionStemRCW.StemDetectorBitDepth.e8BitStemDetectorBitDepth:
                    return  Rendario.Applications.Common.Omp.Interface.StemDetectorBitDepth.StemDetectorBitDepth8Bit;
                case IomAcquisitionStemRCW.StemDetectorBitDepth.e16BitStemDetectorBitDepth:
                    return Rendario.Applications.Common.Omp.Interface.StemDetectorBitDepth.StemDetectorBitDepth16Bit;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(stemDetectorBitDepth), stemDetectorBitDepth, null);
            }
        }

        /// <summary>
        /// Inverse of ToOmpStemDetectorBitDepth: converting 16-bit to OMP and back returns
        /// e16BitStemDetectorBitDepth, so a new depth needs a case in both methods.
        /// </summary>
        public static IomAcquisitionStemRCW.StemDetectorBitDepth ToIomStemDetectorBitDepth(this Rendario.Applications.Common.Omp.Interface.StemDetectorBitDepth stemDetectorBitDepth)
        {
            switch (stemDetectorBitDepth)
            {
                case Rendario.Applications.Common.Omp.Interface.StemDetectorBitDepth.StemDetectorBitDepth8Bit:
                    return IomAcquisitionStemRCW.StemDetectorBitDepth.e8BitStemDetectorBitDepth;
                case Rendario.Applications.Common.Omp.Interface.StemDetectorBitDepth.StemDetectorBitDepth16Bit:
                    return IomAcquisitionStemRCW.StemDetectorBitDepth.e16BitStemDetectorBitDepth;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(stemDetectorBitDepth), stemDetectorBitDepth, null);
            }
        }
    }
}
