/*
 * Fits a least-squares polynomial of the given order to paired x/y samples once, at construction,
 * using QR decomposition. Evaluate then reads the fixed coefficient array on every call.
 */
using System;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;

namespace Welteren.Math
{
    public class PolynomialCurve
    {
        private readonly double[] _x;
        private readonly double[] _y;
        private readonly double[] _polynomial;

        public PolynomialCurve(double[] x, double[] y, int polynomialOrder)
        {
            if (x.Length != y.Length) throw new ArgumentException(string.Format("X and Y must have the same length - you supplied {0} and {1}", x.Length, y.Length));
            if (x.Length < 2) throw new ArgumentException("You must supply 2 or more points to fit a curve");       
            // The order must be below the point count. For example, 3 points allow an order of at
            // most 2, which passes exactly through all three.
            if (polynomialOrder >= x.Length) throw new ArgumentException(string.Format("The polynomial order ({0}) must be in the range 2-{1}", polynomialOrder, x.Length-1), "polynomialOrder");

            _x = x;
            _y = y;
            // MathNet returns the coefficients lowest power first, the same order
            // Polynomial.Evaluate expects.
            _polynomial = Fit.Polynomial(_x, _y, polynomialOrder, DirectRegressionMethod.QR);
        }

        public double Evaluate(double input)
        {
            return Polynomial.Evaluate(input, _polynomial);
        }
    }
}
