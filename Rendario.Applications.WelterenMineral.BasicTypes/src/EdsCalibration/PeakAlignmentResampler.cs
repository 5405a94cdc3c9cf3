using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment
{
    /// <summary>
    /// Moves a spectrum onto another energy scale.
    /// </summary>
    public interface IPeakAlignmentResampler
    {
        /// <summary>
        /// The counts of a true-energy spectrum as a detector with the given calibration
        /// (true energy = gain * nominal energy + offsetKeV) records them.
        /// </summary>
        long[] Resample(ISpectrumForClassification<long> spectrum, double gain, double offsetKeV);
    }

    /// <summary>
    /// Resamples by linear interpolation between channels, keeping the counts per unit energy.
    /// </summary>
    public sealed class PeakAlignmentResampler : IPeakAlignmentResampler
    {
        public long[] Resample(ISpectrumForClassification<long> spectrum, double gain, double offsetKeV)
        {
            var points = spectrum.Points;
            var result = new long[points.Length];
            var width = spectrum.EnergyPerChannelKeV;
            var zero = spectrum.ZeroPeakChannelOffset;

            for (var channel = 0; channel < points.Length; channel++)
            {
                var nominalEnergy = (channel - (double)zero) * width;
                var trueEnergy = gain * nominalEnergy + offsetKeV;
                var source = trueEnergy / width + zero;
                var below = (int)Math.Floor(source);
                var fraction = source - below;

                double value = 0;
                if (below >= 0 && below < points.Length)
                {
                    value += (1 - fraction) * points[below];
                }

                if (below + 1 >= 0 && below + 1 < points.Length)
                {
                    value += fraction * points[below + 1];
                }

                result[channel] = (long)Math.Round(value * gain);
            }

            return result;
        }
    }
}
