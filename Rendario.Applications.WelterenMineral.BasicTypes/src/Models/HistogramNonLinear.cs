/*
 * Counts values into bins whose lower edges are given by the array X, which need not be evenly
 * spaced, and accumulates a weight per bin in Y. The factory methods build X with
 * ArrayFactory.CreateBins and wrap it. AddValue finds a bin with GetBin and adds into Y through
 * InterlockedExtensions.Add, so several threads may add into one histogram. Values at or below the
 * first edge go to bin 0, and values past the last edge go to the last bin.
 */
using System;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// Provides an array of values for a nonlinearly binned histogram,
    /// supporting updates that would be racy if we used a concurrent dictionary.
    /// 
    /// this means some of our updates will be lost without a costly check
    /// </summary>
    public class HistogramNonLinear
    {
        public double[] X { get; }
        public double[] Y { get; }

        private readonly double _minValue;
        protected readonly double _maxValue;

        /// <summary>
        /// x needs at least one element. The upper limit is pushed past the last edge by the width
        /// of the first bin so the last bin has a width: for x = {1,2,4,8}, the upper limit becomes
        /// 8 + (2 - 1) = 9. If the first and last edges are equal, for example {5}, the upper limit
        /// becomes 6 and x[1] is never read.
        /// </summary>
        public HistogramNonLinear(double[] x)
        {
            this.X = x;
            this.Y = new double[x.Length];
            this._minValue = x[0];
            this._maxValue = x[x.Length - 1];

            if (_maxValue == _minValue)
            {
                _maxValue = _minValue + 1;
            }
            else
            {
                _maxValue += x[1] - x[0];
            }
        }

        public double this[double value]
        {
            get
            {
                // Uses the same clamped bin as AddValue, so any double, including one far out of
                // range, reads a valid entry.
                int bin = GetBin(value);
                return Y[bin];
            }
        }

        public void AddOne(double value)
        {
            AddValue(value, 1);
        }

        public void AddValue(double value, double increment)
        {
            // NaN values are dropped instead of landing in a bin.
            if (double.IsNaN(value))
                return;
            var bin = GetBin(value);
            Add(ref Y[bin], increment);
        }

        // adds a value to the Y, but keeps all existing data if the added value is NaN
        public static void Add(ref double valueInBin, double value)
        {
            // A zero increment returns early. If the bin already holds NaN, zero is added instead,
            // so the bin keeps its NaN and is not overwritten.
            if (value == 0)
                return;
            if (double.IsNaN(valueInBin) || double.IsNaN(value))
            {
                value = 0;
            }
            InterlockedExtensions.Add(ref valueInBin, value);
        }

        public static HistogramNonLinear CreateLog10Spaced(
            double minValue, 
            double maxValue, 
            int numBins)
        {
            const Utils.Collections.ArrayFactory.HistogramBinSpacing binSpacing = Utils.Collections.ArrayFactory.HistogramBinSpacing.OrderOfMagnitude;
            return CreateNonLinearlySpacedBinHistogram(minValue, maxValue, numBins, binSpacing);
        }

        public static HistogramNonLinear CreateNonLinearlySpacedBinHistogram(
            double minValue,
            double maxValue,
            int numBins,
            Utils.Collections.ArrayFactory.HistogramBinSpacing binSpacing)
        {
            var x = Utils.Collections.ArrayFactory.CreateBins(
                minValue,
                maxValue,
                numBins,
                binSpacing).ToArray();
            return new HistogramNonLinear(x);
        }

        public int GetBin(double value)
        {
            // Clamps GetUnboundedBin's result into 0..X.Length-1 as a guard on the index into Y.
            return Math.Max(0, Math.Min(X.Length - 1, GetUnboundedBin(value)));
        }

        protected int GetUnboundedBin(double value)
        {
            if (value <= _minValue)
                return 0;
            if (value >= _maxValue)
                return X.Length - 1;

            // Linear scan for the first i whose next edge exceeds value. For X = {1,2,4,8} and
            // value 3, X[1]=2 is not greater but X[2]=4 is, so bin 1. For value 8.5, no edge
            // exceeds it, so it falls through to the last bin, 3.
            for (var i = 0; i < X.Length - 1; i++)
                if (X[i + 1] > value)
                    return i;
            return X.Length - 1;
        }
    }
}
