using System;
using System.Collections.Generic;
using System.Linq;

namespace Welteren.Math.CurveFitting
{
    /// <summary>
    /// The position, width and area of one peak.
    /// </summary>
    public sealed class PeakFitResult
    {
        public PeakFitResult(double centreKeV, double fwhmKeV, double area)
        {
            CentreKeV = centreKeV;
            FwhmKeV = fwhmKeV;
            Area = area;
        }

        public double CentreKeV { get; }
        public double FwhmKeV { get; }
        public double Area { get; }
    }

    /// <summary>
    /// Fits one peak near an expected energy.
    /// </summary>
    public interface IPeakFit
    {
        /// <summary>
        /// Null when there is no peak above the background in the window.
        /// </summary>
        PeakFitResult Fit(IReadOnlyList<double> energiesKeV, IReadOnlyList<double> counts, double expectedEnergyKeV, double windowKeV);
    }

    /// <summary>
    /// A Gaussian peak on a straight background: the background is the line through the window's
    /// ends, the peak's centre and width come from the moments of what stands above it.
    /// </summary>
    public sealed class GaussianPeakFit : IPeakFit
    {
        private const double SigmaToFwhm = 2.354820045;

        public PeakFitResult Fit(IReadOnlyList<double> energiesKeV, IReadOnlyList<double> counts, double expectedEnergyKeV, double windowKeV)
        {
            var window = Enumerable.Range(0, energiesKeV.Count)
                .Where(i => System.Math.Abs(energiesKeV[i] - expectedEnergyKeV) <= windowKeV / 2).ToList();
            if (window.Count < 5)
            {
                return null;
            }

            int first = window.First(), last = window.Last();
            double e0 = energiesKeV[first], e1 = energiesKeV[last], c0 = counts[first], c1 = counts[last];
            double sum = 0, sumE = 0, sumE2 = 0;
            foreach (var i in window)
            {
                var background = c0 + (c1 - c0) * (energiesKeV[i] - e0) / (e1 - e0);
                var net = System.Math.Max(0, counts[i] - background);
                sum += net;
                sumE += net * energiesKeV[i];
                sumE2 += net * energiesKeV[i] * energiesKeV[i];
            }

            if (sum <= 0)
            {
                return null;
            }

            var centre = sumE / sum;
            var variance = System.Math.Max(0, sumE2 / sum - centre * centre);
            return new PeakFitResult(centre, System.Math.Sqrt(variance) * SigmaToFwhm, sum);
        }
    }

    /// <summary>
    /// A fitted curve y = f(x) with its coefficients.
    /// </summary>
    public interface ICurveFit
    {
        IReadOnlyList<double> Coefficients { get; }

        double Evaluate(double x);
    }

    public interface ICurveFitFactory
    {
        /// <summary>
        /// The least-squares polynomial of the given order through the points.
        /// </summary>
        ICurveFit FitPolynomial(IReadOnlyList<double> x, IReadOnlyList<double> y, int order);
    }

    public sealed class CurveFitFactory : ICurveFitFactory
    {
        public ICurveFit FitPolynomial(IReadOnlyList<double> x, IReadOnlyList<double> y, int order)
        {
            return new PolynomialFit(MathNet.Numerics.Fit.Polynomial(x.ToArray(), y.ToArray(), order));
        }

        private sealed class PolynomialFit : ICurveFit
        {
            public PolynomialFit(double[] coefficients)
            {
                Coefficients = coefficients;
            }

            public IReadOnlyList<double> Coefficients { get; }

            public double Evaluate(double x)
            {
                double value = 0;
                for (var i = Coefficients.Count - 1; i >= 0; i--)
                {
                    value = value * x + Coefficients[i];
                }

                return value;
            }
        }
    }
}
