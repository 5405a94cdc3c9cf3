using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MLA
{
    /// <summary>
    /// Sieve series of size distributions: sizes in a geometric series from 1 micron.
    /// </summary>
    public static class SieveSizes
    {
        public enum CalculationMethod
        {
            /// <summary>Each sieve the fourth root of 2 larger than the one below.</summary>
            METHOD_4SQRT2,
            /// <summary>Each sieve the square root of 2 larger: 1, 1.41, 2, 2.83...</summary>
            METHOD_SQRT2,
            /// <summary>The square-root-of-2 series between those of METHOD_SQRT2: 1.19, 1.68, 2.38...</summary>
            METHOD_ALTSQRT2
        }

        /// <summary>
        /// The sieve sizes of the series from the largest at or below the minimum to the smallest at
        /// or above the maximum.
        /// </summary>
        public static IList<double> Create(double minimum, double maximum, CalculationMethod method)
        {
            if (double.IsNaN(maximum) || double.IsInfinity(maximum))
            {
                throw new ArgumentOutOfRangeException(nameof(maximum));
            }
            var ratio = method == CalculationMethod.METHOD_4SQRT2 ? Math.Pow(2, 0.25) : Math.Sqrt(2);
            var offset = method == CalculationMethod.METHOD_ALTSQRT2 ? 0.5 : 0.0;
            // Sizes are ratio^(k + offset); a zero minimum starts the series at 1 micron.
            var first = minimum > 0 ? Math.Floor(Math.Log(minimum) / Math.Log(ratio) - offset) : 0;
            var sizes = new List<double>();
            for (var k = first; ; k++)
            {
                var size = Math.Pow(ratio, k + offset);
                sizes.Add(size);
                if (size >= maximum)
                {
                    return sizes;
                }
            }
        }
    }

    public static class HistogramFactory
    {
        /// <summary>
        /// A histogram with one bin per sieve of the series, covering minimum to maximum.
        /// </summary>
        public static HistogramNonLinear CreateMlaSieveSpaced(double minimum, double maximum, SieveSizes.CalculationMethod method)
        {
            return new HistogramNonLinear(SieveSizes.Create(minimum, maximum, method).ToArray());
        }

        public static HistogramNonLinear CreateLog10Spaced(double minimum, double maximum, int bins)
        {
            return HistogramNonLinear.CreateLog10Spaced(minimum, maximum, bins);
        }
    }
}
