using System;
using Rendario.Applications.WelterenMineral.Utils;
using System.Linq;
using System.IO;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Counts reshaped to 1024 channels of 0.02 keV starting at channel 0.
    /// </summary>
    public class SpectrumForClassification : ISpectrumForClassification<long>
    {
        // The following constants come from the ClassifierEngine, but are not exposed there.
        private const double RequiredEnergyPerChannelKeV = 0.02;
        private const int RequiredChannels = 1024;
        private const int RequiredZeroPeakChannelOffset = 0;
        private const double AllowedEnergyPerChannelError = 0.00003906250;// ~= 40eV/1024 

        public long[] Points { get; private set; }
        public int ZeroPeakChannelOffset { get; private set; }

        public double BeamKeV { get; private set; }
        public double EnergyPerChannelKeV { get; private set; }
        uint ISpectrumForClassification<long>.ZeroPeakChannelOffset => (uint) ZeroPeakChannelOffset;    
        public double? LiveTime { get; private set; }
        public double? RealTime { get; private set; }
        public double? MnFWHMKv { get;}
        public SpectrumForClassification(ISpectrum source)
        {
            // Data already in the required layout is copied without resampling.
            if (source.EnergyPerChannelKeV.AlmostEquals(RequiredEnergyPerChannelKeV , AllowedEnergyPerChannelError)
                && source.ZeroPeakChannelOffset == RequiredZeroPeakChannelOffset
                && source.ChannelCounts.Count == RequiredChannels)
            {
                Points = source.ChannelCounts.ToArray();
                EnergyPerChannelKeV = source.EnergyPerChannelKeV;
                ZeroPeakChannelOffset = source.ZeroPeakChannelOffset;
            }
            else
            {
                //what is the downsampling factor?
                var scaleFactor = (int)Math.Round(RequiredEnergyPerChannelKeV / source.EnergyPerChannelKeV);
                if (!(source.EnergyPerChannelKeV * scaleFactor).AlmostEquals(RequiredEnergyPerChannelKeV, AllowedEnergyPerChannelError))
                {
                    var ev = 1000 * RequiredEnergyPerChannelKeV;
                    throw new NotSupportedException($"Measured spectra must be whole fractions of {ev}eV per channel");
                }
                //downsample the measurement spectrum
                var array = source.ChannelCounts.ToArrayIfNotAlready();
                // Zero peak channels are dropped before grouping, so bins start at zero energy.
                var domainOfInterest = array.Length - source.ZeroPeakChannelOffset;
                if ((domainOfInterest % scaleFactor) != 0)
                {
                    //NOTE: we calculate the domain of interest on the input so that we don't discard data 
                    //for non-mathematical reasons when we subsample. 
                    throw new NotSupportedException($"Measured spectra channel count must be an even multiple of {scaleFactor}\r\n(After discarding zero peak channels, in order to down-sample without discarding data.)");
                }
                // Example: 4116 channels with offset 20 give 4096, then 1024 bins, so nothing is
                // appended; 2048 usable channels would give 512 bins and 512 zero channels.
                var requiredInputForDownsampling = domainOfInterest / scaleFactor;
                var needToAppend = RequiredChannels - requiredInputForDownsampling;
                // Spectra covering more than 1024 output channels are rejected instead of
                // truncated.
                if (needToAppend < 0)
                {
                    var ev = 1000 * RequiredEnergyPerChannelKeV;
                    throw new NotSupportedException(
                        $"Measured spectra must include no more than the equivalent of {RequiredChannels} channels at {ev}eV per channel",
                        new InvalidDataException($"Expected to append channels, but actually trying to truncate {needToAppend} channels"));
                }
                // The required values are reported for channel width and offset because the points
                // now follow them.
                Points = DownSampleSpectrum(array, source.ZeroPeakChannelOffset, scaleFactor, needToAppend);
                EnergyPerChannelKeV = RequiredEnergyPerChannelKeV;
                ZeroPeakChannelOffset = RequiredZeroPeakChannelOffset;
            }
            LiveTime = source.LiveTime;
            RealTime = source.RealTime;
            MnFWHMKv = source.MnFWHMKv;
            BeamKeV = source.BeamKeV;
        }

        /// <summary>
        /// Downsamples the sample next by a given factor
        /// </summary>
        /// <param name="input"></param>
        /// <param name="startChannel"></param>
        /// <param name="downsampleRate"></param>
        /// <param name="channelsToAppend">Number of 0 value channels to append - in cases where downsampling results in a higher resultion that the desired.
        /// For example, 5eV per channel result that's downsampled, where only 20eV per channel is desired </param>
        /// <returns></returns>
        private static unsafe long[] DownSampleSpectrum(long[] input, int startChannel, int downsampleRate, int channelsToAppend)
        {
            // Zero-filled on allocation, so the channels appended at the end stay 0.
            long[] output = new long[(input.Length - startChannel) / downsampleRate + channelsToAppend];

            int max = input.Length;

            //NOTE: This algorithm is somewhat inefficient, in cases where the down sample rate
            //is large, we are looping over the output array multiple times where we could be looping
            //over it fewer times. BUT, the down sample case is generally 4:1, so we do not suffer too much here.
            //In the unsafe, optimized loop below, we are about 2.5x better than the non-optimized code that
            //it replaced. It could probably be faster if we didn't support the unoptimized case of a down sample - but
            //then we'd lose some generality.
            //Measured with a 4:1 downsample, this is about 142us on debug, or 2uS on release.

            fixed (long* outputPtr = output, inputPtr = input)
            {
                // Fast path for the common 4:1 case; it relies on the usable length being
                // divisible by 4, which the constructor has already checked.
                if (downsampleRate == 4)
                {
                    int inputIndex = startChannel;
                    int outputIndex = 0;
                    while (inputIndex < max)
                    {
                        outputPtr[outputIndex] +=
                            inputPtr[inputIndex] +
                            inputPtr[inputIndex + 1] +
                            inputPtr[inputIndex + 2] +
                            inputPtr[inputIndex + 3];
                        inputIndex += 4;
                        outputIndex++;
                    }
                }
                else
                {
                    // General case: each pass adds one position within every group, so after
                    // downsampleRate passes each output holds the sum of its group.
                    for (int outputSetIndex = 0; outputSetIndex < downsampleRate; outputSetIndex++)
                    {
                        int inputIndex = startChannel + outputSetIndex;
                        int outputIndex = 0;
                        while (inputIndex < max)
                        {
                            outputPtr[outputIndex] += inputPtr[inputIndex];
                            inputIndex += downsampleRate;
                            outputIndex++;
                        }
                    }
                }
            }
            return output;
        }


    }

}
