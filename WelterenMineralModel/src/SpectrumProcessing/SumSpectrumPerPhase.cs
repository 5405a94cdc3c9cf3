/*
 * Keeps one running sum spectrum per phase key, built from the pixel spectra whose spectral match
 * passes the threshold, and counts how many spectra went into each sum. Both dictionaries are
 * filled together and read only under one lock, so calls from several threads can add spectra and
 * read the reported sums at the same time. Only phases with at least the minimum count are
 * reported. CombineMultipleResults merges the reported sums of several collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.SpectrumProcessing.PeakAlignment
{
    /// <summary>
    /// Sums the spectra of well-matched pixels per phase. A pixel's spectrum is added when its
    /// spectral match reaches PassingPercentageForSum; a phase's sum is reported once it holds
    /// at least the minimum number of spectra. Safe to add to from several threads.
    /// </summary>
    public sealed class SumSpectrumPerPhase<TKey> : IDisposable
    {
        private readonly ISemConfiguration _semConfiguration;
        private readonly double _edsDwellTimeMs;
        private readonly int _minimumSpectraPerPhase;
        /// <summary>
        /// Kept in step with _spectraCount: a key goes into both at once, so the count lookup used
        /// for reporting always finds it.
        /// </summary>
        private readonly Dictionary<TKey, EmsSpectrum> _sums = new Dictionary<TKey, EmsSpectrum>();
        private readonly Dictionary<TKey, int> _spectraCount = new Dictionary<TKey, int>();
        private readonly object _lock = new object();

        public SumSpectrumPerPhase(ISemConfiguration semConfiguration, double minimumSpectralMatch, double edsDwellTimeMs, int minimumSpectraPerPhase)
        {
            _semConfiguration = semConfiguration;
            _edsDwellTimeMs = edsDwellTimeMs;
            _minimumSpectraPerPhase = minimumSpectraPerPhase;
            PassingPercentageForSum = Percentage.Create(minimumSpectralMatch);
        }

        /// <summary>
        /// The spectral match (0..1) a pixel needs for its spectrum to enter the sum.
        /// </summary>
        public Percentage PassingPercentageForSum { get; set; }

        public void AddSpectrumToSum(TKey phase, ISpectrum spectrum, double spectralMatch, string name)
        {
            // Checked before the lock is taken. If PassingPercentageForSum is changed, only
            // spectra added after the change see the new threshold.
            if (spectrum == null || spectralMatch < PassingPercentageForSum.Value)
            {
                return;
            }

            lock (_lock)
            {
                if (!_sums.TryGetValue(phase, out var sum))
                {
                    // The first accepted spectrum of a phase fixes the sum's channel count,
                    // zero-peak offset, energy per channel, beam energy and Mn FWHM. The name is
                    // used only here, in the description.
                    sum = new EmsSpectrum(new long[spectrum.ChannelCounts.Count], spectrum.ZeroPeakChannelOffset,
                        spectrum.EnergyPerChannelKeV, spectrum.BeamKeV, 0, 0, null,
                        $"Sum spectrum of {name} ({_semConfiguration?.SemType})", spectrum.MnFWHMKv,
                        spectrum.ZeroPeakEnergyOffsetKeV ?? 0);
                    _sums.Add(phase, sum);
                    _spectraCount.Add(phase, 0);
                }

                sum.Add(spectrum, _edsDwellTimeMs);
                _spectraCount[phase]++;
            }
        }

        public Dictionary<TKey, EmsSpectrum> SumSpectraPerMineral
        {
            get
            {
                lock (_lock)
                {
                    // Returns a new dictionary on each call, but its values are the live sums,
                    // which later AddSpectrumToSum calls keep changing.
                    return _sums.Where(s => _spectraCount[s.Key] >= _minimumSpectraPerPhase)
                        .ToDictionary(s => s.Key, s => s.Value);
                }
            }
        }

        /// <summary>
        /// The reported sums of all the given collections, added together per phase.
        /// </summary>
        public static IReadOnlyDictionary<TKey, EmsSpectrum> CombineMultipleResults(params SumSpectrumPerPhase<TKey>[] sums)
        {
            var combined = new Dictionary<TKey, EmsSpectrum>();
            foreach (var collection in sums)
            {
                // Each collection's minimum spectrum count is applied before its sums are merged.
                foreach (var sum in collection.SumSpectraPerMineral)
                {
                    if (combined.TryGetValue(sum.Key, out var existing))
                    {
                        existing.Add(sum.Value, collection._edsDwellTimeMs);
                    }
                    else
                    {
                        // The first collection that reports a phase starts the combined entry as a
                        // new EmsSpectrum built from its sum. Sums from later collections are
                        // added into that entry with their own dwell time.
                        combined.Add(sum.Key, new EmsSpectrum(sum.Value, null, sum.Value.Description));
                    }
                }
            }

            return combined;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _sums.Clear();
                _spectraCount.Clear();
            }
        }
    }
}
