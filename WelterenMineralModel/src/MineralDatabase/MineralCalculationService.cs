/*
 * Builds synthetic mineral reference spectra and derives quantities from them, using a spectral
 * analysis engine kept per thread. Every public method first loads the given configuration and
 * element reference spectra into the calling thread's engine, and only then reads results from it.
 * A call therefore works with the references it passed in, not with those from an earlier call.
 * Live times are set on existing spectra from a per-count live time that the engine computes from
 * a mineral's composition. A synthetic spectrum can also be corrected against a measured spectrum
 * of a reference mineral.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using JetBrains.Annotations;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using QemScan.Measurement.XraySpectrumAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

 namespace WelterenMineralModel.MineralDatabase
{
    public sealed class MineralCalculationService : IMineralCalculationService
    {
        /// <summary>
        /// Each thread gets its own engine, created lazily on first use of Value, because every
        /// call reconfigures the engine's reference state. The true argument makes the ThreadLocal
        /// track all engines it creates.
        /// </summary>
        private ThreadLocal<SpectralAnalysisEngine> _spectralEngineTls;

        public MineralCalculationService()
        {
            _spectralEngineTls = new ThreadLocal<SpectralAnalysisEngine>(() => new SpectralAnalysisEngine(), true);
        }

        public double ComputeMnFwhmForElements(SystemConfiguration config, IDictionary<int, ISpectrumForClassification<long>> referenceElements)
        {
            _spectralEngineTls.Value.SetReferencesForConfiguration(config, referenceElements);
            return _spectralEngineTls.Value.CurrentMnFwhmKv;
        }

        public void ComputeLiveTimesForMinerals(SystemConfiguration config, IDictionary<int, ISpectrumForClassification<long>> referenceElements, IEnumerable<MineralReferenceSpectrum> spectra)
        {
            // The engine must be configured here, before the loop, because
            // ComputeMineralLiveTimeAndGetPeakRatios reads from this thread's engine without
            // configuring it.
            _spectralEngineTls.Value.SetReferencesForConfiguration(config, referenceElements);

            foreach (var spectrum in spectra)
            {
                if(spectrum.Mineral != null && !spectrum.Mineral.ListComponents.IsNullOrEmpty())
                {
                    double synthesisedLiveTimePerCount;
                    // LiveTime is left unchanged when no peak ratios come back or the per-count
                    // time is infinite. For example, 0.002 per count with channel counts summing
                    // to 5000 gives a live time of 10.
                    if (ComputeMineralLiveTimeAndGetPeakRatios(referenceElements, spectrum.Mineral, out synthesisedLiveTimePerCount) != null
                        && !double.IsInfinity(synthesisedLiveTimePerCount))
                    {
                        spectrum.LiveTime = synthesisedLiveTimePerCount * spectrum.ChannelCounts.Sum();
                    }
                }
            }
        }

        public MineralReferenceSpectrum CreateSyntheticSpectrumForMineral(
            ISemConfiguration config,
            IDictionary<int, ISpectrumForClassification<long>> referenceElements,
            Mineral mineral,
            [CanBeNull] ReferenceMineralAndSpectrum referenceForSynthesis)
        {
            _spectralEngineTls.Value.SetReferencesForConfiguration(config, referenceElements);
            
            // Without a reference, the plain synthetic spectrum is the result.
            var generated = new GeneratedMineral(_spectralEngineTls.Value, config, referenceElements, mineral, 0);
            if(referenceForSynthesis == null)
            {
                return generated.SynthesizedReferenceSpectrum;
            }

            var referenceDose = referenceForSynthesis.Spectrum.Points.Sum();
            // The reference mineral is synthesised at the measured reference's total count, so it
            // can be compared like for like with the measured spectrum.
            var generatedReference = new GeneratedMineral(_spectralEngineTls.Value, config, referenceElements, referenceForSynthesis.Definition, referenceDose);
            // The result is the synthetic target, minus the synthetic reference, plus the measured
            // reference. Negative counts left by the subtraction are patched only after the
            // addition, so the patch sees the final sum.
            generated.SubtractSpectrum(generatedReference.SynthesizedReferenceSpectrum.SpectrumForClassification);
            generated.AddSpectrum(referenceForSynthesis.Spectrum);
            generated.PatchUpNegativePhotons();
            return generated.SynthesizedReferenceSpectrum;
        }

        [CanBeNull]
        private SortedList<int, double> ComputeMineralLiveTimeAndGetPeakRatios(IDictionary<int, ISpectrumForClassification<long>> referenceElements, Mineral mineral, out double synthesisedLiveTimePerCount)
        {
            // Returns null with a zero per-count time when no component is EDS friendly.
            if (mineral.ListComponents.Any(mc => mc.IsEdsFriendly()) == false)
            {
                synthesisedLiveTimePerCount = 0;
                return null;
            }

            // Maps atomic number to percentage, and a missing percentage counts as 0. ToDictionary
            // throws if two components name the same element.
            var computedComposition = new SortedList<int, double>(mineral
                .ListComponents
                .Select(x => new { atomicNumber = QSPeriodicTable.GetElement(x.ElementSymbol).AtomicNumber, value = x.Percentage.GetValueOrDefault() })
                .ToDictionary(c => c.atomicNumber, c => (double)c.value));

            // Compositions whose percentages do not total 100 under the AlmostEquals check with
            // 2.01 are rejected in the same way as above.
            if (!computedComposition.Values.Sum().AlmostEquals(100, 2.01))
            {
                synthesisedLiveTimePerCount = 0;
                return null;
            }
            
            return _spectralEngineTls.Value.ComputePeakRatioComposition(computedComposition, out synthesisedLiveTimePerCount);
        }
    }
}
