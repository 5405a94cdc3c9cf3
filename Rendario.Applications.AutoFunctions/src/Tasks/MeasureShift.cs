using System;
using System.Drawing;
using Rendario.Imaging;

namespace Rendario.Applications.AutoTools.BusinessLogic
{
    /// <summary>
    /// How the shift between two images is measured.
    /// </summary>
    public class MeasureShiftSettings
    {
        /// <summary>
        /// Multiplies both images with a Hann window before correlating, so the image borders do
        /// not correlate.
        /// </summary>
        public bool ApplyWindow { get; set; } = true;

        /// <summary>
        /// The largest shift accepted, as a fraction of the image size. A larger shift found is
        /// reported as a failed measurement.
        /// </summary>
        public double MaximumShiftFraction { get; set; } = 0.4;
    }

    /// <summary>
    /// The measured shift of a second image relative to a first, in pixels (x right, y down), and
    /// the height of the correlation peak (1 for identical content, near 0 for none).
    /// </summary>
    public struct ShiftMeasurement
    {
        public ShiftMeasurement(SizeF shift, double quality)
        {
            Shift = shift;
            Quality = quality;
        }

        public SizeF Shift { get; }

        public double Quality { get; }

        public override string ToString() => $"({Shift.Width:0.00}, {Shift.Height:0.00}) px, quality {Quality:0.000}";
    }

    /// <summary>
    /// Measures image shifts by cross-correlation, computed through the Fourier transforms: the
    /// cross-power spectrum of the two images transforms back to a peak at their relative shift.
    /// The spectrum is weighted with a Gaussian of PeakWidth pixels, so that a Gaussian through the
    /// peak and its neighbours gives its sub-pixel position. The peak height, divided by the
    /// images' weighted energies, is the correlation coefficient (1 for identical content).
    /// </summary>
    public static class ImageShift
    {
        private const double PeakWidth = 1.0;

        public static ShiftMeasurement Measure(RawImage first, RawImage second, MeasureShiftSettings settings)
        {
            return Measure(ToArray(first), ToArray(second), settings ?? new MeasureShiftSettings());
        }

        public static ShiftMeasurement Measure(double[,] first, double[,] second, MeasureShiftSettings settings)
        {
            int height = first.GetLength(0);
            int width = first.GetLength(1);
            if (second.GetLength(0) != height || second.GetLength(1) != width)
            {
                throw new ArgumentException("The images to correlate differ in size.");
            }

            int n = NextPowerOfTwo(Math.Max(width, height));
            var re1 = new double[n, n];
            var im1 = new double[n, n];
            var re2 = new double[n, n];
            var im2 = new double[n, n];
            Prepare(first, re1, settings.ApplyWindow);
            Prepare(second, re2, settings.ApplyWindow);
            Fft2(re1, im1, false);
            Fft2(re2, im2, false);

            // Cross-power spectrum F2 * conj(F1), weighted.
            double energy1 = 0, energy2 = 0;
            for (int y = 0; y < n; y++)
            {
                double v = (y <= n / 2 ? y : y - n) / (double)n;
                for (int x = 0; x < n; x++)
                {
                    double u = (x <= n / 2 ? x : x - n) / (double)n;
                    double weight = Math.Exp(-2 * Math.PI * Math.PI * PeakWidth * PeakWidth * (u * u + v * v));
                    energy1 += weight * (re1[y, x] * re1[y, x] + im1[y, x] * im1[y, x]);
                    energy2 += weight * (re2[y, x] * re2[y, x] + im2[y, x] * im2[y, x]);
                    double re = re2[y, x] * re1[y, x] + im2[y, x] * im1[y, x];
                    double im = im2[y, x] * re1[y, x] - re2[y, x] * im1[y, x];
                    re1[y, x] = re * weight;
                    im1[y, x] = im * weight;
                }
            }

            Fft2(re1, im1, true);

            int peakX = 0, peakY = 0;
            double peak = double.MinValue;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    if (re1[y, x] > peak)
                    {
                        peak = re1[y, x];
                        peakX = x;
                        peakY = y;
                    }
                }
            }

            double dx = Wrap(peakX, n) + SubPixel(re1[peakY, (peakX + n - 1) % n], peak, re1[peakY, (peakX + 1) % n]);
            double dy = Wrap(peakY, n) + SubPixel(re1[(peakY + n - 1) % n, peakX], peak, re1[(peakY + 1) % n, peakX]);

            if (Math.Abs(dx) > settings.MaximumShiftFraction * width || Math.Abs(dy) > settings.MaximumShiftFraction * height)
            {
                throw new InvalidOperationException($"The measured image shift ({dx:0.0}, {dy:0.0}) px exceeds {settings.MaximumShiftFraction:P0} of the image.");
            }

            // The inverse transform divides by n * n; identical images give a peak of energy / (n * n).
            double norm = Math.Sqrt(energy1 * energy2) / ((double)n * n);
            return new ShiftMeasurement(new SizeF((float)dx, (float)dy), norm > 0 ? peak / norm : 0);
        }

        /// <summary>
        /// The pixel values of an image, row by row. 8 and 16 bit unsigned, 16 bit signed and 32
        /// bit float images are read.
        /// </summary>
        public static double[,] ToArray(RawImage image)
        {
            var descriptor = image.Descriptor;
            var result = new double[descriptor.Height, descriptor.Width];
            var data = image.Data;
            for (int y = 0; y < descriptor.Height; y++)
            {
                int row = y * descriptor.StrideY;
                for (int x = 0; x < descriptor.Width; x++)
                {
                    switch (descriptor.Bits)
                    {
                        case 8:
                            result[y, x] = data[row + x];
                            break;
                        case 16:
                            result[y, x] = descriptor.Encoding == RawImage.Encoding.SIGNED
                                ? BitConverter.ToInt16(data, row + 2 * x)
                                : BitConverter.ToUInt16(data, row + 2 * x);
                            break;
                        case 32:
                            result[y, x] = descriptor.Encoding == RawImage.Encoding.FLOAT
                                ? BitConverter.ToSingle(data, row + 4 * x)
                                : BitConverter.ToUInt32(data, row + 4 * x);
                            break;
                        default:
                            throw new NotSupportedException($"Images of {descriptor.Bits} bits are not supported.");
                    }
                }
            }

            return result;
        }

        private static void Prepare(double[,] image, double[,] target, bool applyWindow)
        {
            int height = image.GetLength(0);
            int width = image.GetLength(1);
            // The background plane (mean and slope) is removed: a slope times the window would
            // correlate with itself at no shift whatever the specimen did, so two featureless
            // images would pass as a match.
            double mean = 0, slopeX = 0, slopeY = 0;
            double centreX = (width - 1) / 2.0, centreY = (height - 1) / 2.0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    mean += image[y, x];
                    slopeX += (x - centreX) * image[y, x];
                    slopeY += (y - centreY) * image[y, x];
                }
            }

            mean /= image.Length;
            slopeX /= height * (width * ((double)width * width - 1) / 12);
            slopeY /= width * (height * ((double)height * height - 1) / 12);

            for (int y = 0; y < height; y++)
            {
                double wy = applyWindow ? 0.5 - 0.5 * Math.Cos(2 * Math.PI * (y + 0.5) / height) : 1.0;
                for (int x = 0; x < width; x++)
                {
                    double wx = applyWindow ? 0.5 - 0.5 * Math.Cos(2 * Math.PI * (x + 0.5) / width) : 1.0;
                    target[y, x] = (image[y, x] - mean - slopeX * (x - centreX) - slopeY * (y - centreY)) * wx * wy;
                }
            }
        }

        private static int NextPowerOfTwo(int value)
        {
            int n = 1;
            while (n < value)
            {
                n <<= 1;
            }

            return n;
        }

        private static int Wrap(int index, int n) => index > n / 2 ? index - n : index;

        private static double SubPixel(double left, double centre, double right)
        {
            // A parabola through the logarithms: exact for a Gaussian peak.
            const double floor = 1e-12;
            left = Math.Log(Math.Max(left, floor));
            right = Math.Log(Math.Max(right, floor));
            centre = Math.Log(Math.Max(centre, floor));
            double denominator = left - 2 * centre + right;
            if (Math.Abs(denominator) < 1e-12)
            {
                return 0;
            }

            double offset = 0.5 * (left - right) / denominator;
            return Math.Max(-0.5, Math.Min(0.5, offset));
        }

        private static void Fft2(double[,] re, double[,] im, bool inverse)
        {
            int n = re.GetLength(0);
            var rowRe = new double[n];
            var rowIm = new double[n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    rowRe[x] = re[y, x];
                    rowIm[x] = im[y, x];
                }

                Fft(rowRe, rowIm, inverse);
                for (int x = 0; x < n; x++)
                {
                    re[y, x] = rowRe[x];
                    im[y, x] = rowIm[x];
                }
            }

            for (int x = 0; x < n; x++)
            {
                for (int y = 0; y < n; y++)
                {
                    rowRe[y] = re[y, x];
                    rowIm[y] = im[y, x];
                }

                Fft(rowRe, rowIm, inverse);
                for (int y = 0; y < n; y++)
                {
                    re[y, x] = rowRe[y];
                    im[y, x] = rowIm[y];
                }
            }
        }

        /// <summary>
        /// In-place radix-2 FFT; the inverse is scaled by 1/n.
        /// </summary>
        private static void Fft(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }

                j ^= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = 2 * Math.PI / length * (inverse ? 1 : -1);
                double wRe = Math.Cos(angle), wIm = Math.Sin(angle);
                for (int i = 0; i < n; i += length)
                {
                    double curRe = 1, curIm = 0;
                    for (int k = 0; k < length / 2; k++)
                    {
                        int a = i + k, b = i + k + length / 2;
                        double tRe = re[b] * curRe - im[b] * curIm;
                        double tIm = re[b] * curIm + im[b] * curRe;
                        re[b] = re[a] - tRe;
                        im[b] = im[a] - tIm;
                        re[a] += tRe;
                        im[a] += tIm;
                        double nextRe = curRe * wRe - curIm * wIm;
                        curIm = curRe * wIm + curIm * wRe;
                        curRe = nextRe;
                    }
                }
            }

            if (inverse)
            {
                for (int i = 0; i < n; i++)
                {
                    re[i] /= n;
                    im[i] /= n;
                }
            }
        }
    }
}
