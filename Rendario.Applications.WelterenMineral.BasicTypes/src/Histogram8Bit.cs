using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Counts of the 256 grey levels of an 8-bit image; counts may be weighted, so they are doubles.
    /// </summary>
    public class Histogram8Bit
    {
        public Histogram8Bit()
        {
            Data = new double[256];
        }

        public Histogram8Bit(Histogram8Bit other)
        {
            Data = (double[])other.Data.Clone();
        }

        public double[] Data { get; }

        public void AddOne(byte greyLevel)
        {
            Data[greyLevel]++;
        }

        /// <summary>
        /// Adds the other histogram's counts scaled by the proportion.
        /// </summary>
        public void AddFrom(Histogram8Bit other, double proportion)
        {
            for (var i = 0; i < Data.Length; i++)
                Data[i] += other.Data[i] * proportion;
        }

        /// <summary>
        /// The brightest grey level with a count, or null when the histogram is empty.
        /// </summary>
        public byte? HighestPresent()
        {
            for (var i = Data.Length - 1; i >= 0; i--)
                if (Data[i] > 0)
                    return (byte)i;
            return null;
        }

        public double Total => Data.Sum();
    }
}
