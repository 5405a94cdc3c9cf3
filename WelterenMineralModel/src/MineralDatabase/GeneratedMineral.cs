using Rendario.Applications.WelterenMineral.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using QemScan.Measurement.XraySpectrumAnalysis;

namespace WelterenMineralModel.MineralDatabase
{
    /// <summary>
    /// Builds a mineral's synthetic reference spectrum from element standards; only elements that
    /// have a standard in the reference set contribute to it.
    /// </summary>
    public class GeneratedMineral
    {
        private readonly SpectralAnalysisEngine _spectralEngine;
        private readonly ISemConfiguration _configuration;
        private readonly IDictionary<int, ISpectrumForClassification<long>> _elements;
        private readonly long _targetPhotonCountForSynthesis;

        /// <summary>
        /// A target photon count of zero means the default of one million photons is used for
        /// synthesis.
        /// </summary>
        public GeneratedMineral(SpectralAnalysisEngine spectralEngine, ISemConfiguration config, IDictionary<int, ISpectrumForClassification<long>> referenceElements, Mineral mineral, long targetPhotonCountForSynthesis = 0)
        {
            _configuration = config;
            _elements = referenceElements;
            Mineral = mineral;

            _spectralEngine = spectralEngine;
            _targetPhotonCountForSynthesis = targetPhotonCountForSynthesis;

            double synthesisedLiveTimePerCount;
            // Chemistry must be computed before the spectrum, because CreateReferenceSpectrum
            // reads Chemistry and SynthesisedLiveTimePerCount.
            Chemistry = ComputeMineralLiveTimeAndGetPeakRatios(out synthesisedLiveTimePerCount);
            SynthesisedLiveTimePerCount = synthesisedLiveTimePerCount;
            SynthesizedReferenceSpectrum = CreateReferenceSpectrum();
        }

        /// <summary>
        /// A list of the concentrations for each element in this
        /// mineral.
        /// </summary>
        /// <remarks>
        /// Represented as an optimised data structure for performance.
        /// </remarks>
        public SortedList<int, double> Chemistry { get; private set; }

        /// <summary>
        /// The actual mineral object from the database.
        /// </summary>
        public Mineral Mineral { get; }

        /// <summary>
        /// The FWHM(Full width at half maximum) for Mn K line in kV.
        /// </summary>
        public double? MnFwhmKv { get; private set; }

        /// <summary>
        /// The Live Time Per Count of this mineral (used to create its reference spectrum)
        /// </summary>
        public double SynthesisedLiveTimePerCount { get; }

        /// <summary>
        /// The synthesised reference spectrum for this mineral.
        /// </summary>
        public MineralReferenceSpectrum SynthesizedReferenceSpectrum { get; private set; }

        /// <summary>
        /// Replaces the reference spectrum with a new one holding the channel-wise sum; live and
        /// real time are kept unchanged.
        /// </summary>
        public void AddSpectrum(ISpectrumForClassification<long> s)
        {
            SynthesizedReferenceSpectrum = ProcessSpectrumImpl(s, IntArrayExtensions.ElementWiseAdd);
        }

        /// <summary>
        /// Channel-wise subtraction can leave negative counts; PatchUpNegativePhotons repairs them.
        /// </summary>
        public void SubtractSpectrum(ISpectrumForClassification<long> s)
        {
            SynthesizedReferenceSpectrum = ProcessSpectrumImpl(s, LongArrayExtensions.ElementWiseSubtract);
        }
        
        /// <summary>
        /// Works on a copy of the counts and writes back only when at least one negative run
        /// exists.
        /// </summary>
        public void PatchUpNegativePhotons()
        {
            var channelCounts = SynthesizedReferenceSpectrum.ChannelCounts.ToArray();
            var negativePeaks = FindAllNegativePeaks(channelCounts);
            if (!negativePeaks.Any())
            {
                return;
            }

            foreach (var peak in negativePeaks)
            {
                AdjustNegativePeak(peak, channelCounts);
            }

            SynthesizedReferenceSpectrum = new MineralReferenceSpectrum(new SystemConfiguration(_configuration),
                SynthesizedReferenceSpectrum.EnergyPerChannelKeV, SynthesizedReferenceSpectrum.ZeroPeakChannelOffset,
                channelCounts, MnFwhmKv, MineralReferenceSpectrum.Type.Synthetic)
            {
                LiveTime = SynthesizedReferenceSpectrum.LiveTime,
                RealTime = SynthesizedReferenceSpectrum.RealTime
            };
        }

        // This method iterates through the channels of the negative peak and
        // replaces them by linear interpolation between the neighbouring channels.
        private void AdjustNegativePeak(NegativePeak peak, long[] channelCounts)
        {

            //  Find a straight line between the nearest positive points.
            var lowPoint = Math.Max(0, peak.FirstNegativeChannel - 1);
            
            // Uses whole-number counts, but the slope below is computed in double so it is not
            // truncated.
            var highDelta = channelCounts[peak.FirstPositiveChannelAfterNegativeChannels] - channelCounts[lowPoint];
            // Never zero: the closing channel is always greater than lowPoint, except for a single
            // negative channel at index 0 of a one-channel array.
            var highIntervals = peak.FirstPositiveChannelAfterNegativeChannels - lowPoint;

            // Example: counts 10 at lowPoint and 40 three channels later give a slope of 10 per
            // channel, so the gap is filled with 20 and 30.
            var channelOffsetIncreasePerChannel = highDelta / (double)highIntervals;

            // The closing channel itself is left unchanged, so a run that reaches the end of the
            // array keeps its last, still negative, channel.
            for (var i = peak.FirstNegativeChannel; i < peak.FirstPositiveChannelAfterNegativeChannels; ++i)
            {
                var value = channelOffsetIncreasePerChannel * (i - lowPoint) + channelCounts[lowPoint];
                channelCounts[i] = (long)Math.Round(value);
            }
        }

        /// <summary>
        /// A run of non-positive channels that starts with a negative one; the end index is
        /// exclusive.
        /// </summary>
        private sealed class NegativePeak
        {
            public int FirstNegativeChannel;
            public int FirstPositiveChannelAfterNegativeChannels;
        }

        // Find all negative peaks in the spectrum and their widths across the array.
        private static List<NegativePeak> FindAllNegativePeaks(long[] channelCounts)
        {
            var result = new List<NegativePeak>();
            NegativePeak current = null;
            for (var i = 0; i < channelCounts.Length; ++i)
            {
                if (current == null)
                {
                    if (channelCounts[i] >= 0L)
                    {
                        continue;
                    }

                    current = new NegativePeak
                    {
                        FirstNegativeChannel = i
                    };
                }
                else
                {
                    // Zeros inside a run stay part of it, so only a strictly positive channel ends
                    // the run.
                    if (channelCounts[i] <= 0L)
                    {
                        continue;
                    }

                    current.FirstPositiveChannelAfterNegativeChannels = i;
                    result.Add(current);

                    current = null;
                }
            }

            // When the end of the array is reached inside a negative region, there is no positive
            // channel to close it, so the region is terminated at the last channel of the array.
            if (current != null)
            {
                // A run that is still open at the end is closed at the last index, which is then
                // used as the interpolation end point.
                current.FirstPositiveChannelAfterNegativeChannels = channelCounts.Length - 1;
                result.Add(current);
            }

            return result;
        }

        private MineralReferenceSpectrum ProcessSpectrumImpl(ISpectrumForClassification<long> s, Action<long[], long[]> processSpectrum)
        {
            var energyPerChannel = SynthesizedReferenceSpectrum.SpectrumForClassification.EnergyPerChannelKeV;
            var zeroPeakChannelOffset = SynthesizedReferenceSpectrum.SpectrumForClassification.ZeroPeakChannelOffset;
            var liveTime = SynthesizedReferenceSpectrum.LiveTime;
            var realTime = SynthesizedReferenceSpectrum.RealTime;

            // Create a modified version of the existing reference spectrum,
            var channels = SynthesizedReferenceSpectrum.SpectrumForClassification.Points;
            var p = new long[channels.Length]; 
            channels.CopyTo(p, 0);
            // The new points are applied to a copy, so the current spectrum's points are not
            // changed in place.
            processSpectrum(p, s.Points);

            var result = new MineralReferenceSpectrum(
                new SystemConfiguration(_configuration),
                energyPerChannel,
                (int)zeroPeakChannelOffset,
                p,
                MnFwhmKv,
                MineralReferenceSpectrum.Type.Synthetic);

            result.LiveTime = liveTime;
            result.RealTime = realTime;

            return result;
        }

        private SortedList<int, double> ComputeMineralLiveTimeAndGetPeakRatios(out double synthesisedLiveTimePerCount)
        {
            // At least one element in the mineral must be EDS friendly, or it can't be made.
            if (!Mineral.ListComponents.Any(mc => mc.IsEdsFriendly()))
            {
                // Returns null chemistry together with a fixed live time per count;
                // CreateReferenceSpectrum then makes an empty spectrum.
                synthesisedLiveTimePerCount = 42;
                return null;
            }

            // Removal goes through a key list first, because the collection cannot be changed
            // while it is being enumerated.
            var elementPercents = Mineral.GetChemistry();

            // Remove anything from the mineral we are not including in the compound because we don't have a standard.
            elementPercents
                .Select(o => o.Key)
                .Where(atomicNumber => !_elements.ContainsKey(atomicNumber))
                .ToList()
                .ForEach(z => elementPercents.Remove(z));
    
            return _spectralEngine.ComputePeakRatioComposition(elementPercents, out synthesisedLiveTimePerCount);
        }

        private MineralReferenceSpectrum CreateReferenceSpectrum()
        {
            // The target photons that we should generate in the computed spectrum.
            var targetPhotonCountForSynthesis = _targetPhotonCountForSynthesis == 0 ? 1000000 : (int)_targetPhotonCountForSynthesis;

            MineralReferenceSpectrum result;
            if (Chemistry != null && Chemistry.Count > 0)
            {
                var atomicNumbersToPeakRatios = Chemistry;
                var computedSpectrum = _spectralEngine.GenerateSpectrum(atomicNumbersToPeakRatios, targetPhotonCountForSynthesis);

                // Convert the computed counts to whole photon counts.
                var counts = computedSpectrum
                    ?.Points.Select(i => (long) i).ToList();

                MnFwhmKv = _spectralEngine.CurrentMnFwhmKv;

                result = new MineralReferenceSpectrum(
                    new SystemConfiguration(_configuration),
                    computedSpectrum.EnergyPerChannelKeV, computedSpectrum.ZeroPeakChannelOffset, counts,
                    MnFwhmKv, MineralReferenceSpectrum.Type.Synthetic);
            }
            else
            {
                result = new MineralReferenceSpectrum(new SystemConfiguration(_configuration),
                    _elements.Values.Select(e => e.EnergyPerChannelKeV).FirstOrDefault(), 0, new long[0], null, MineralReferenceSpectrum.Type.Synthetic);
            }

            // An infinite live time per count leaves the spectrum's default live and real time in
            // place.
            if (double.IsInfinity(SynthesisedLiveTimePerCount))
            {
                return result;
            }

            // Live time scales with total counts; for example, 1e-6 s per count and 1,000,000
            // counts give 1 s.
            result.LiveTime = SynthesisedLiveTimePerCount * result.ChannelCounts.Sum();
            result.RealTime = 1.0;

            return result;
        }
    }
}
