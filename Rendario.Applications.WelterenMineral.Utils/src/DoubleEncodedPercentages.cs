using System;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    /// A Double expected to hold a percentage between 0.0 -> 100.0
    /// Which you usually want to strip before encoding to something smaller
    /// like ushort 2 bytes, or byte 1 byte.
    /// </summary>
    public class DoubleEncodedPercentage
    {
        /// <summary>
        /// This class holds no value itself. Every read and write goes through these delegates to
        /// the attached double.
        /// </summary>
        private readonly Func<double> _get;
        private readonly Action<double> _set;

        /// <summary>
        /// Initialise the Encoded Percentage with a getter and Setter for the source value.
        /// </summary>
        /// <param name="getter">A delegate that gets the attached double</param>
        /// <param name="setter">A delegate that sets the attached double</param>
        public DoubleEncodedPercentage(Func<double> getter, Action<double> setter)
        {
            _get = getter;
            _set = setter;
        }
        /// <summary>
        /// A value between 0.0 -> 100.0
        /// Which, if you planned to use less than 1 byte, you'll have to convert and strip.
        /// This does it for you.
        /// </summary>
        public byte As8Bit
        {
            // Throws ArgumentOutOfRangeException if the attached double lies outside 0 to 100.
            get { return DoublePercentage.To8Bit(_get.Invoke()); }
            // Stores the decoded value, so setting 128 stores about 50.196, not 50.
            set { _set.Invoke(DoublePercentage.From8Bit(value)); }
        }
        /// <summary>
        /// A value between 0.0 -> 100.0
        /// Which, if you planned to use less than 2 bytes, you'll have to convert and strip.
        /// This does it for you.
        /// </summary>
        public ushort As16Bit
        {
            get { return DoublePercentage.To16Bit(_get.Invoke()); }
            set { _set.Invoke(DoublePercentage.From16Bit(value)); }
        }
    }

    /// <summary>
    /// Utility for converting a double from between 0.0 -> 100.0
    /// </summary>
    public static class DoublePercentage
    {

        /// <summary>
        /// Takes a double beteween 0.0->100.0 and returns a byte representing that value
        /// </summary>
        /// <param name="value">0.0->100.0</param>
        /// <returns></returns>
        public static byte To8Bit(double value)
        {
            // Both ends are inclusive: 0 maps to 0 and 100 maps to 255.
            if (value < 0 || value > 100.0)
                throw new ArgumentOutOfRangeException("Should be between 0-100 inclusive");
            // Math.Round rounds halves to even. 50.0 gives 127.5, which becomes 128, and
            // From8Bit(128) returns about 50.196, so a round trip is only approximate.
            return (byte)Math.Round(value / 100 * 255);
        }
        /// <summary>
        /// Takes a byte and returns the corresponding double value between 0.0->100.0
        /// </summary>
        /// <param name="value">Byte to convert</param>
        /// <returns></returns>
        public static double From8Bit(byte value)
        {
            return (((double)value) / 255.00) * 100.0;
        }

        /// <summary>
        /// Takes a double beteween 0.0->100.0 and returns a ushort representing that value
        /// </summary>
        /// <param name="value">0.0->100.0</param>
        /// <returns></returns>
        public static ushort To16Bit(double value)
        {
            if (value < 0 || value > 100.0)
                throw new ArgumentOutOfRangeException("Should be between 0-100 inclusive");
            // 50.0 gives 32767.5, which rounds to even 32768, and From16Bit(32768) is about
            // 50.0008, much closer than the 8-bit code.
            return (ushort)Math.Round(value / 100 * 65535.0);
        }
        /// <summary>
        /// Takes a ushort and returns the corresponding double value between 0.0->100.0
        /// </summary>
        /// <param name="value">ushort to convert</param>
        /// <returns></returns>
        public static double From16Bit(ushort value)
        {
            return (((double)value) / 65535.00) * 100.0;
        }

    }

}
