/*
 * Builds histogram bin edges between a minimum and a maximum. Edges are either evenly spaced, or
 * evenly spaced on a base 2, base 10 or base 4√2 logarithmic scale. CreateBins checks the limits
 * and length, then sends the spacing to one private builder. The three logarithmic builders share
 * CreateLogSpacedImpl and differ only in the log and power functions they pass in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils.Collections
{
    public static class ArrayFactory
    {
        public enum HistogramBinSpacing
        {
            Linear,
            Log2,
            Log10,
            FourSqrt2,
            /// <summary>
            /// Shares its value with Log10, so CreateBins handles it through the Log10 case.
            /// </summary>
            OrderOfMagnitude = Log10
        }
        public static IList<double> CreateBins(double min, double max, int length, HistogramBinSpacing spacing)
        {
            if (min > max)
            {
                throw new ArgumentOutOfRangeException("Minimum must be less than maximum");
            }
            // Equal limits return one bin at min. This check comes before the length check, so a
            // length of zero still succeeds here.
            if (min == max)
            {
                return new[] {min};
            }
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("Need to have 1 or more for length");
            }
            switch (spacing)
            {
                case HistogramBinSpacing.Linear:
                    return CreateLinear(min, max, length);
                case HistogramBinSpacing.Log2:
                    return CreateLog2(min, max, length);
                case HistogramBinSpacing.Log10:
                    return CreateLog10(min, max, length);
                case HistogramBinSpacing.FourSqrt2:
                    return Create4Sqrt2(min, max, length);
                default:
                    throw new NotImplementedException("Don't know how to create that type");
            }
        }

        static readonly double FourSqrt2 = 4d * Math.Sqrt(2d);
        
        static IList<double> CreateLogSpacedImpl(double min, double max, int length, Func<double, double> LogFunction, Func<double, double> PowFunction)
        {
            // Zero has no logarithm, so a minimum of zero becomes 0.01. With Log10 spacing and max
            // 100, the range then runs from -2 to 2 in log space.
            if (min == 0)
            {
                min = 0.01;
            }
            if (min <= 0 || max <= 0)
            {
                throw new ArgumentOutOfRangeException("Cannot create a range with negative limits with log spacing");
            }
            var logMax = LogFunction(max);
            var logMin = LogFunction(min);
            var stepLength = (logMax - logMin) / length;
            var bins = new List<double>(length);
            // Steps by repeated addition and stops once d passes logMax. For min 1, max 1000,
            // length 3 in Log10, the step is 1 and the bins are 1, 10, 100 and 1000. Whether max
            // is included depends on how the sums round.
            for (var d = logMin; d <= logMax; d += stepLength)
            {
                bins.Add(PowFunction(d));
            }
            return bins;
        }

        static IList<double> CreateLog10(double min, double max, int length)
        {
            return CreateLogSpacedImpl(min, max, length, Math.Log10, e => Math.Pow(10d, e));
        }

        static IList<double> CreateLog2(double min, double max, int length)
        {
            return CreateLogSpacedImpl(min, max, length, d => Math.Log(d) / Math.Log(2d), e => Math.Pow(2d, e));
        }

        static IList<double> Create4Sqrt2(double min, double max, int length)
        {
            return CreateLogSpacedImpl(min, max, length, d => Math.Log(d) / Math.Log(FourSqrt2), e => Math.Pow(FourSqrt2, e));
        }

        static IList<double> CreateLinear(double min, double max, int length)
        {
            // Yields exactly length values, starting at min and stopping one step before max. For
            // min 0, max 10 and length 5, this gives 0, 2, 4, 6 and 8.
            return Enumerable.Range(0, length).Select(n => n / (double)length * (max - min) + min).ToList();
        }
    }
}
