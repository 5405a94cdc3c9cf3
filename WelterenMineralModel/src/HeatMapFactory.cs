using System;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;

using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utilities;

namespace WelterenMineralModel
{
    /// <summary>
    /// Builds 256-entry lookup maps; every lookup is indexed by a byte intensity 0..255.
    /// </summary>
    public class HeatMapFactory
    {
        private static readonly IHeatMap GrayscaleHeatmap = new HeatMapGrayscale();
        public static IHeatMap GrayscaleHeatMap { get { return GrayscaleHeatmap; } }
        public static IEnumerable<IHeatMap> GetBuildInHeatMaps()
        { 
           return new IHeatMap[] { new HeatMapMatlabJet(), new HeatMapHighContrast(), new HeatMapGreenRed() };
        }

        public static double[] CreateNormalisedDistributionFromHistogram(ThresholdedHistogram h)
        {
            //We depend on the heatmap to be of size 256
            Trace.Assert(h.Length == 256);

            // Pairs bin positions with counts and drops empty bins, so the first and last entries
            // are the measured min and max.
            var normalised = h.X.Zip(h.Y, Tuple.Create).Where(xy => xy.Item2 != 0.0).ToList();

            // Bins below the threshold take no part in the mapping.
            while(normalised.Any() && normalised.First().Item1 < h.Threshold)
            {
                normalised.RemoveAt(0);
            }

            // Falls back to the identity grayscale lookup when nothing is left to scale.
            if (!normalised.Any())
            {
                return HeatMapGrayscale.IntensityLookup;
            }

            var sum = (long)normalised.Select(kvp => kvp.Item2).Sum();

            if (sum == 0)
            {
                return HeatMapGrayscale.IntensityLookup;
            }

            var minMeasured = normalised.First().Item1;

            //The most 'black' spot in the histogram can end up being white (1.0) if we discard the zero pixels, this generates
            //a really bright mapping of lighter regions. In this case we discard the lighter values until the first value in the
            //histogram is non zero.
            if (normalised.Count > 1 && minMeasured == 0)
            {
                // Drops the zero-intensity bin so a large black count does not set the lower end
                // of the curve.
                normalised = normalised.Skip(1).ToList();

                minMeasured = normalised.First().Item1;
            }

            var maxMeasured = normalised.Last().Item1;

            // A single measured value gives a zero slope and would divide by zero below.
            if (minMeasured == maxMeasured)
            {
                return HeatMapGrayscale.IntensityLookup;
            }

            var mean = normalised.Sum(xy => xy.Item1 * xy.Item2) / sum;

            var x0 = h.GetBin(minMeasured);
            var x100 = h.GetBin(maxMeasured);
            var xOrigion = h.GetBin((float)mean);

            // Logistic curve centred on the mean bin with a width of a tenth of the measured span;
            // for example x0=20, x100=220 gives a=20.
            var a = (x100 - x0) / 10.0;
            var b = xOrigion;

            var heatmap = new double[256];

            for( var idx = 0; idx < 256; idx ++)
            {
                // Produces values in 0..255 that are later stretched to the full byte range.
                heatmap[idx] = (255.0 / (1.0 + Math.Exp(-(idx - b) / a))) + 0.0;
            }

            return heatmap;
        }

        public static double[] CreateEqualisedDistributionFromHistogram(ThresholdedHistogram h)
        {
            //The reason for the round is to eliminate floating point rounding errors for windows histogram generation which will distort
            //the bar graph (and may introduce a left over count in the highest bar)
            var hist = h.Y.Select(x => (long)x).ToArray();
            
            //Get rid of edge effects, lots of counts at 255/0 mean we end up with lots of long 0 regions which don't help
            //having a better map since edge rounding is likely to happen regardless, and the prescence at 0/255 inflates the final mapping
            hist[0] = hist[hist.Length - 1] = 0;

            var histogramCount = hist.Sum();

            //if there are no counts lets not try to set a mapping
            if (histogramCount == 0)
            {
                return HeatMapGrayscale.IntensityLookup;
            }

            //start with the binned values which have the counts of the number of times a pixel exists at or below it (i.e. x <= 10)

            var binnedCount = new long[h.Length];
            
            // A negative threshold leaves the base at zero and the sum starts at bin 1.
            if(h.Threshold >= 0.0f)
            {
                binnedCount[(int)h.Threshold] = hist[(int)h.Threshold];
            }

            //start from threshold to the end of the array
            for (int i = (int)Math.Max(1.0f, h.Threshold + 1.0f); i < binnedCount.Length; i++)
            {
                binnedCount[i] = binnedCount[i - 1] + hist[i];
            }

            // First non-zero cumulative count, used as the minimum in the equalisation formula.
            var cdminBin = binnedCount.Zip(Enumerable.Range(0, binnedCount.Length), (cdf, idx) => Tuple.Create(idx, cdf))
                                      .Select(tp => tp.Item2).FirstOrDefault(cdf => cdf > 0);

            // Falls back to the identity lookup when the cumulative count never rises past its first non-zero value.
            if (cdminBin == binnedCount[binnedCount.Length - 1])
            {
                return HeatMapGrayscale.IntensityLookup;
            }

            // Compute the Histogram Equalization Transform
            //
            //   h(v) = round( (cumhist(v) - min(cumhist))/(M*N - min(cumhist)) * (L - 1))
            //
            // where 
            //
            //   h(v) -- cumulative normalized histogram
            //   cumhist -- computed cumulative histogram
            //   round() rounds toward nearest integer
            //   min() returns minimimum value of the matrix
            //   M -- number of rows in matrix U
            //   N -- number of columns in matrix U
            //   L -- number of gray intensities (number of bins in the histogram, i.e. 256)
            var heatmap = new double[256];

            for (int n = 0; n < 256; n++)
            {
                // Clamped at zero because bins below the threshold hold no cumulative count.
                var val = Math.Max(0.0, ((double)binnedCount[n] - cdminBin) / (histogramCount - cdminBin) * 255);

                heatmap[n] = val;
            }

            return heatmap;
        }

        /// <summary>
        /// Stretches min..max to 0..255; a constant input gives 0/0 and so NaN before the byte
        /// cast.
        /// </summary>
        private static IHeatMap ConvertUnboundedDoubleLookupToHeatMap(double[] intensity, string label)
        {
            var min = intensity.Min();
            var max = intensity.Max();
            // now we have a min and a max we can reduce the lookup values down to IHeatMap ( which has to be between 0 - 255)
            return new GeneralGrayScale(intensity.Select(d => (byte)Math.Round(((d - min) / (max - min)) * 255.0)).ToArray(), label);
        }

        public static IHeatMap CreateNormalisedFromHistogram(ThresholdedHistogram h)
        {
            var lookup = CreateNormalisedDistributionFromHistogram(h);

            return ConvertUnboundedDoubleLookupToHeatMap(lookup, "Generated normalised heat map");
        }

        public static IHeatMap CreatEqualisedFromHistogram(ThresholdedHistogram h)
        {
            var lookup = CreateEqualisedDistributionFromHistogram(h);
            
            return ConvertUnboundedDoubleLookupToHeatMap(lookup, "Generated equalised heat map");
        }

        public static IHeatMap CreateAsMeasuredNormalisedHistogram(ThresholdedHistogram h)
        {
            var linear = Enumerable.Range(0, 256).Select(d => (double)d).ToArray();
            var normalised = CreateNormalisedDistributionFromHistogram(h);
            // Averaging with the identity keeps some of the original brightness in the curve.
            var avg = normalised.Zip(linear, (a, b) => (a + b) / 2.0).ToArray();
            return ConvertUnboundedDoubleLookupToHeatMap(avg, "Average as measured and normalised");
        }

        public static IHeatMap CreateNormalisedEqualisedHistogram(ThresholdedHistogram h)
        {
            var normalised = CreateNormalisedDistributionFromHistogram(h);
            var equalised = CreateEqualisedDistributionFromHistogram(h);
            var avg = normalised.Zip(equalised, (a, b) => (a + b) / 2.0).ToArray();
            return ConvertUnboundedDoubleLookupToHeatMap(avg, "Average equalised and normalised");
        }

        public static IHeatMap CreateAsMeasuredEqualisedHistogram(ThresholdedHistogram h)
        {
            var linear = Enumerable.Range(0, 256).Select(d => (double)d).ToArray();
            var equalised = CreateEqualisedDistributionFromHistogram(h);
            var avg = equalised.Zip(linear, (a, b) => (a + b) / 2.0).ToArray();
            return ConvertUnboundedDoubleLookupToHeatMap(avg, "Average as measured and equalisd");
        }

        public static IHeatMap CreateAsMeasuredNormalisedEqualisedHistogram(ThresholdedHistogram h)
        {
            var linear = Enumerable.Range(0, 256).Select(d => (double)d).ToArray();
            var normalised = CreateNormalisedDistributionFromHistogram(h);
            var equalised = CreateEqualisedDistributionFromHistogram(h);
            var avg = linear.ZipThree(normalised, equalised, (a, b, c) => (a + b + c) / 3.0).ToArray();
            return ConvertUnboundedDoubleLookupToHeatMap(avg, "Average as measured and equalisd");
        }

        public static IHeatMap ApplyHeatMapToHeatMapLuminance(IHeatMap baseHeatMap, IHeatMap finalHeatMap)
        {
            // Reuses the base map as is when the grayscale result would be the same map.
            if(finalHeatMap == GrayscaleHeatmap && baseHeatMap.IsGrayScale)
            {
                return baseHeatMap;
            }

            var newMap = new HeatMapGeneral(finalHeatMap.IsGrayScale);

            for (int idx = 0; idx < 256; idx++)
            {
                // Takes the base map's luminance as the index into the final map's colours.
                var baseMapValue = (byte)Math.Round(baseHeatMap.GetColour((byte)idx).GetLuminance() * 255.0);
                newMap.ColourLookup[idx] = finalHeatMap.GetColour(baseMapValue);
            }

            return newMap;
        }

        public static IHeatMap ApplyColourToGrayScaleHeatmap(IHeatMap heatMap, Color colour)
        {
            // A colour with no saturation yields a map flagged as grayscale.
            var newMap = new HeatMapGeneral(colour.GetSaturation() == 0.0f);

            double hue, saturation, brightness;
            colour.Colour2Hsv(out hue, out saturation, out brightness);

            for (int idx = 0; idx < 256; idx++)
            {
                // Scales each entry's luminance by the colour's brightness, so the result never
                // becomes brighter than the colour.
                var luminance = heatMap.GetColour((byte)idx).GetLuminance() * brightness;
                newMap.ColourLookup[idx] = ColorExtensions.Hsv2Colour(hue, saturation, luminance, 255);
            }

            return newMap;
        }
    }
}
