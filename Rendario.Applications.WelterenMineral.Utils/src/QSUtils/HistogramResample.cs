using System;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// Histogram re-Bining class.
    /// </summary>
    public class HistogramResample
    {
        private HistogramResample() { }

        /// <summary>
        /// Resamples the original histogram from having equal spaced bins of size binSize 
        /// to a histogram with equally spaced bins of size newBinSize and of length finalHistogramLength.
        /// </summary>
        /// <param name="originalHistogram">An equally spaced histogram.S</param>
        /// <param name="binSize">Bin size of the original histogram.</param>
        /// <param name="newBinSize">Bin size of the final histogram.</param>
        /// <param name="finalHistogramLength">Length of the final histogram.</param>
        /// <returns>The resampled histogram.</returns>
        public static double[] ResampleHistogram(double[] originalHistogram, double binSize, double newBinSize, int finalHistogramLength)
        {
            if (originalHistogram == null)
            {
                // Guard
                return null;
            }

            var length = originalHistogram.Length;
            var newHistogram = new double[length];
            Array.Copy(originalHistogram, newHistogram, length);

            // First the histogram is halved as many times as the nearest power of two in the ratio
            // newBinSize/binSize allows. For example, going from 1 to 5 gives log2(5), about 2.32,
            // which rounds to 2 halvings, bringing the bin size to 4. A ratio below 1 gives a
            // count of zero or less, so no halving is done.
            var numberLengthChanges = (int)Math.Round(Math.Log(newBinSize / binSize) / Math.Log(2.0));
            for (var cycle = 0; cycle < numberLengthChanges; cycle++)
            {
                var sampledHistogram = new double[(int)Math.Ceiling(length / 2.0)];
                Array.Clear(sampledHistogram, 0, sampledHistogram.Length);
                for (var i = 0; i < newHistogram.Length; i++)
                {
                    // Pairs of bins are summed, so the counts are kept. With an odd length, the
                    // last bin stands alone.
                    sampledHistogram[i / 2] += newHistogram[i];
                }

                newHistogram = sampledHistogram;
                binSize *= 2;
                length = newHistogram.Length;
            }

            // Any ratio left over is handled by linear interpolation between neighbouring bins.
            // Unlike the halving step, this does not keep the total count.
            if (binSize != newBinSize)
            {
                var resampled1Hist = new double[(int)Math.Round(binSize / newBinSize * newHistogram.Length)];
                for (var i = 0; i < resampled1Hist.Length; i++)
                {
                    var rawIndex = i * (newBinSize / binSize);
                    var minIndex = (int)Math.Floor(rawIndex);
                    var maxIndex = (int)Math.Ceiling(rawIndex);
                    // When rawIndex is a whole number, this forces a span of 1. The percent is
                    // then 0 and the value equals the lower bin exactly.
                    if (minIndex == maxIndex)
                    {
                        maxIndex += 1;
                    }
                    var percent = (rawIndex - minIndex) / (double)(maxIndex - minIndex);
                    var minValue = minIndex < newHistogram.Length && minIndex >= 0 ? newHistogram[minIndex] : 0.0;
                    // An index past the end reads as 0, so interpolation at the upper edge tapers
                    // off toward zero.
                    var maxValue = maxIndex < newHistogram.Length && maxIndex >= 0 ? newHistogram[maxIndex] : 0.0;
                    var value = (maxValue - minValue) * percent + minValue;

                    resampled1Hist[i] = value;
                }

                newHistogram = resampled1Hist;
            }

            // The result is padded with zeros or cut down to exactly finalHistogramLength.
            if (newHistogram.Length < finalHistogramLength)
            {
                var lengthExtended = new double[finalHistogramLength];
                Array.Copy(newHistogram, lengthExtended, newHistogram.Length);
                newHistogram = lengthExtended;
            }
            else if (newHistogram.Length > finalHistogramLength)
            {
                var lengthReduced = new double[finalHistogramLength];
                Array.Copy(newHistogram, lengthReduced, finalHistogramLength);
                newHistogram = lengthReduced;
            }

            return newHistogram;
        }

        /// <summary>
        /// Resamples the histogram from an integer array into a histogram with new bin size and length.
        /// </summary>
        /// <param name="originalHistogram">An equally spaced histogram.</param>
        /// <param name="binSize">Bin size of the original histogram.</param>
        /// <param name="newBinSize">Bin size of the final histogram.</param>
        /// <param name="finalHistogramLength">Length of the final histogram.</param>
        /// <returns>The resampled histogram.</returns>
        public static int[] ResampleHistogram(int[] originalHistogram, double binSize, double newBinSize, int finalHistogramLength)
        {
            // Each output bin is rounded to the nearest int after the resample is done in doubles.
            // A null array throws inside Select, before the null guard in the double overload is
            // reached.
            return ResampleHistogram(originalHistogram.Select(a => (double)a).ToArray(), binSize, newBinSize, finalHistogramLength).Select(a => (int)Math.Round(a)).ToArray();
        }
    }
}
