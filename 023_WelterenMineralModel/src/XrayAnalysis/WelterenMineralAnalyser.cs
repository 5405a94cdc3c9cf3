using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;

namespace Rendario.XrayAnalysis.WelterenMineralAnalysis
{
    /// <summary>
    /// Classifies a measured spectrum as a mix of the recipe's minerals: the spectrum is fitted by a
    /// non-negative least-squares sum of the mineral reference spectra (each scaled to unit total
    /// counts), over the solid solutions that are enabled and not barred. Solid solutions are added
    /// one at a time, each time the one that lowers the misfit most, up to the settings' maximum
    /// number of minerals; a match with more minerals must beat the one with fewer by the
    /// settings' fewer-minerals factor. The spectral match is one less the relative absolute
    /// misfit (or the correlation of measured and fitted spectra).
    /// </summary>
    public sealed class WelterenMineralAnalyser : IWelterenMineralAnalyser
    {
        private const int FitIterations = 200;
        private const double DefaultMnFwhmKv = 0.13;

        private Dictionary<MineralVariationIdStandard, double[]> _mineralReferences = new Dictionary<MineralVariationIdStandard, double[]>();
        private Dictionary<MineralVariationIdStandard, ISpectrumForClassification<long>> _mineralSpectra = new Dictionary<MineralVariationIdStandard, ISpectrumForClassification<long>>();
        private List<SolidSolutionSpecification> _solidSolutions = new List<SolidSolutionSpecification>();
        private HashSet<SolidSolutionName> _enabled = new HashSet<SolidSolutionName>();
        private List<ElementExchangeGroupVariation> _elementExchangeGroups = new List<ElementExchangeGroupVariation>();

        public WelterenMineralAnalyser()
        {
            ResetToDefault();
        }

        public IEdsSystemCalibration EdsXrayDetectorCalibration { get; set; }

        public IEdsDetectorCalibration EdsXraySkywalkerCalibration { get; set; }

        public ISemConfiguration SemConfiguration { get; private set; }

        public WelterenMineralSettings Settings { get; set; }

        public double BeamVoltageKV => SemConfiguration?.BeamVoltageKV ?? double.NaN;

        public double MnFWHM => EdsXraySkywalkerCalibration?.PeakSpreadModel.MnFwhm
                                ?? EdsXrayDetectorCalibration?.CurrentMnFwhmKv
                                ?? _mineralSpectra.Values.Select(s => s.MnFWHMKv).FirstOrDefault(v => v != null)
                                ?? DefaultMnFwhmKv;

        public IEnumerable<SolidSolutionName> SolidSolutionNames => _solidSolutions.Select(s => s.Name).ToList();

        public IEnumerable<SolidSolutionName> EnabledSolidSolutions
        {
            get => _solidSolutions.Select(s => s.Name).Where(_enabled.Contains).ToList();
            set => _enabled = new HashSet<SolidSolutionName>(value ?? Enumerable.Empty<SolidSolutionName>());
        }

        public void SetReferencesForConfiguration(ISemConfiguration configuration,
            IEnumerable<KeyValuePair<int, ISpectrumForClassification<long>>> elementSpectra,
            IEnumerable<KeyValuePair<MineralVariationIdStandard, ISpectrumForClassification<long>>> mineralSpectra,
            IEnumerable<SolidSolutionSpecification> solidSolutions,
            IEnumerable<ElementExchangeGroupVariation> elementExchangeGroups)
        {
            SemConfiguration = configuration;
            _mineralSpectra = mineralSpectra.ToDictionary(m => m.Key, m => m.Value);
            _mineralReferences = _mineralSpectra
                .Where(m => m.Value.Points.Sum() > 0)
                .ToDictionary(m => m.Key, m =>
                {
                    var total = (double)m.Value.Points.Sum();
                    return m.Value.Points.Select(p => p / total).ToArray();
                });
            _solidSolutions = (solidSolutions ?? Enumerable.Empty<SolidSolutionSpecification>()).ToList();
            _enabled = new HashSet<SolidSolutionName>(_solidSolutions.Where(s => s.Enabled).Select(s => s.Name));
            _elementExchangeGroups = (elementExchangeGroups ?? Enumerable.Empty<ElementExchangeGroupVariation>()).ToList();
        }

        public IMineralCombinationMatch AnalyseSpectrum(ISpectrumForClassification<long> spectrum)
        {
            return AnalyseSpectrumWithMineralConstraint(spectrum, Enumerable.Empty<SolidSolutionName>(), true);
        }

        /// <summary>
        /// The best match, or null when nothing can be fitted or (with the unknown filter) the best
        /// match is below the unclassified spectral match threshold.
        /// </summary>
        public IMineralCombinationMatch AnalyseSpectrumWithMineralConstraint(ISpectrumForClassification<long> spectrum,
            IEnumerable<SolidSolutionName> disallowedSolidSolutions, bool applyUnknownFilter)
        {
            return GetPossibleMatches(spectrum, 1, applyUnknownFilter, disallowedSolidSolutions).FirstOrDefault();
        }

        public IList<IMineralCombinationMatch> GetPossibleMatches(ISpectrumForClassification<long> spectrum, int maxResults,
            bool discardUnknownSolutions, IEnumerable<SolidSolutionName> disallowedSolidSolutions)
        {
            var measured = spectrum.Points.Select(p => (double)p).ToArray();
            var measuredTotal = measured.Sum();
            var barred = new HashSet<SolidSolutionName>(disallowedSolidSolutions ?? Enumerable.Empty<SolidSolutionName>());
            var candidates = _solidSolutions
                .Where(s => _enabled.Contains(s.Name) && !barred.Contains(s.Name))
                .Select(s => new { s.Name, EndMembers = s.EndMembers.Where(e => _mineralReferences.TryGetValue(e, out var r) && r.Length == measured.Length).ToList() })
                .Where(s => s.EndMembers.Any())
                .ToList();
            if (measuredTotal <= 0 || candidates.Count == 0)
            {
                return new List<IMineralCombinationMatch>();
            }

            var maxMinerals = Math.Max(1, Settings.MaxNumMineralsPerSpectrum);
            var fewerFactor = Settings.AllowFewerMineralsPerSpectrumFactor <= 0 ? 1.0 : Settings.AllowFewerMineralsPerSpectrumFactor;

            var matches = new List<Fit>();
            var chosen = new List<int>();
            Fit best = null;
            while (chosen.Count < Math.Min(maxMinerals, candidates.Count))
            {
                Fit bestStep = null;
                for (var c = 0; c < candidates.Count; c++)
                {
                    if (chosen.Contains(c))
                    {
                        continue;
                    }

                    var set = chosen.Concat(new[] { c }).ToList();
                    var fit = FitSpectrum(measured, set.Select(i => candidates[i].Name).ToList(),
                        set.SelectMany(i => candidates[i].EndMembers).Distinct().ToList());
                    matches.Add(fit);
                    if (bestStep == null || fit.Error < bestStep.Error)
                    {
                        bestStep = fit;
                    }
                }

                // One more solid solution has to lower the misfit by the fewer-minerals factor.
                if (best != null && bestStep.Error * fewerFactor >= best.Error)
                {
                    break;
                }

                best = bestStep;
                chosen = candidates.Select((s, i) => new { s, i }).Where(x => bestStep.SolidSolutions.Contains(x.s.Name)).Select(x => x.i).ToList();
            }

            // A solid solution whose end members all fell below the minimum concentration is not
            // part of the match; fits that come to the same solid solutions are one match.
            foreach (var m in matches)
            {
                m.SolidSolutions = m.SolidSolutions
                    .Where(n => _solidSolutions.First(ss => ss.Name == n).EndMembers.Any(e => m.Compositions.ContainsKey(e))).ToList();
            }

            var ranked = matches
                .Where(m => m.Compositions.Values.Sum() > 0)
                .GroupBy(m => string.Join(",", m.SolidSolutions.Select(n => n.Id).OrderBy(g => g)))
                .Select(g => g.Contains(best) ? best : g.OrderBy(m => m.Error).First())
                .OrderByDescending(m => m == best)
                .ThenBy(m => m.Error * Math.Pow(fewerFactor, m.SolidSolutions.Count - 1))
                .Where(m => !discardUnknownSolutions || m.SpectralMatch >= Settings.UnclassifiedSpectralMatchThreshold)
                .Take(Math.Max(1, maxResults))
                .Select(m => (IMineralCombinationMatch)new MineralCombinationMatch(m.Compositions, m.SpectralMatch, m.Error,
                    m.Compositions.Count, m.SolidSolutions.Select(s => s.AsString).ToList(), (int)Math.Min(int.MaxValue, Math.Max(1, measuredTotal))))
                .ToList();
            return ranked;
        }

        public ISpectrumForClassification<long> GenerateSyntheticSpectrum(IReadOnlyDictionary<MineralVariationId, double> composition, double spectrumScale)
        {
            var template = _mineralSpectra.Values.FirstOrDefault();
            if (template == null)
            {
                return null;
            }

            var points = new double[template.Points.Length];
            foreach (var part in composition)
            {
                if (part.Key is MineralVariationIdStandard id && _mineralReferences.TryGetValue(id, out var reference))
                {
                    for (var c = 0; c < points.Length && c < reference.Length; c++)
                    {
                        points[c] += part.Value * reference[c] * spectrumScale;
                    }
                }
            }

            return new Spectrum(points.Select(p => (long)Math.Round(p)), template.BeamKeV, template.EnergyPerChannelKeV, template.MnFWHMKv,
                (int)template.ZeroPeakChannelOffset, null, null, 0).SpectrumForClassification;
        }

        public void ResetToDefault()
        {
            Settings = new WelterenMineralSettings
            {
                AllowFewerMineralsPerSpectrumFactor = 1.0,
                MaximumOvervoltageRatio = 1.0,
                QuantificationMethod = QuantificationStep.WeightedLeastSquares,
                ErrorCalculations = ErrorCalculator.AbsoluteError,
                MinimumMineralConcentrationPerSpectrum = 0.05,
                UnclassifiedSpectralMatchThreshold = 0.5,
                MaxNumMineralsPerSpectrum = 3
            };
            _enabled = new HashSet<SolidSolutionName>(_solidSolutions.Where(s => s.Enabled).Select(s => s.Name));
        }

        public void SetAllSolidSolutionsEnabled(bool enabled)
        {
            _enabled = enabled ? new HashSet<SolidSolutionName>(_solidSolutions.Select(s => s.Name)) : new HashSet<SolidSolutionName>();
        }

        /// <summary>
        /// False when the recipe has no such solid solution.
        /// </summary>
        public bool SetSolidSolutionEnabled(SolidSolutionName solidSolutionName, bool enabled)
        {
            if (_solidSolutions.All(s => s.Name != solidSolutionName))
            {
                return false;
            }

            if (enabled)
            {
                _enabled.Add(solidSolutionName);
            }
            else
            {
                _enabled.Remove(solidSolutionName);
            }

            return true;
        }

        public bool GetSolidSolutionEnabled(SolidSolutionName solidSolutionName)
        {
            return _enabled.Contains(solidSolutionName);
        }

        [Obsolete]
        public void DumpAllReferenceSpectraToFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var reference in _mineralSpectra)
            {
                File.WriteAllLines(Path.Combine(folder, reference.Key.AsGuid + ".txt"), reference.Value.Points.Select(p => p.ToString()));
            }
        }

        public void Dispose()
        {
            _mineralReferences = new Dictionary<MineralVariationIdStandard, double[]>();
            _mineralSpectra = new Dictionary<MineralVariationIdStandard, ISpectrumForClassification<long>>();
        }

        private sealed class Fit
        {
            public List<SolidSolutionName> SolidSolutions;
            public Dictionary<MineralVariationId, double> Compositions;
            public double Error;
            public double SpectralMatch;
        }

        /// <summary>
        /// Fits the measured spectrum by the end members; end members below the minimum
        /// concentration are dropped and the rest fitted again.
        /// </summary>
        private Fit FitSpectrum(double[] measured, List<SolidSolutionName> solidSolutions, List<MineralVariationIdStandard> endMembers)
        {
            var total = measured.Sum();
            while (true)
            {
                var shares = NonNegativeLeastSquares(endMembers.Select(e => _mineralReferences[e]).ToArray(), measured);
                var weak = endMembers.Where((e, j) => shares[j] / total < Settings.MinimumMineralConcentrationPerSpectrum).ToList();
                if (weak.Count > 0 && weak.Count < endMembers.Count)
                {
                    endMembers = endMembers.Except(weak).ToList();
                    continue;
                }

                var fitted = new double[measured.Length];
                for (var j = 0; j < endMembers.Count; j++)
                {
                    var reference = _mineralReferences[endMembers[j]];
                    for (var c = 0; c < fitted.Length; c++)
                    {
                        fitted[c] += shares[j] * reference[c];
                    }
                }

                var error = measured.Zip(fitted, (m, f) => Math.Abs(m - f)).Sum();
                var match = Settings.ErrorCalculations == ErrorCalculator.CorrelationError
                    ? Correlation(measured, fitted)
                    : Math.Max(0, 1 - error / total);
                return new Fit
                {
                    SolidSolutions = solidSolutions,
                    Compositions = endMembers.Select((e, j) => new { e, share = shares[j] / total })
                        .Where(x => x.share > 0).ToDictionary(x => (MineralVariationId)x.e, x => x.share),
                    Error = error,
                    SpectralMatch = match
                };
            }
        }

        private static double[] NonNegativeLeastSquares(double[][] basis, double[] measured)
        {
            var x = new double[basis.Length];
            var residual = measured.ToArray();
            var norms = basis.Select(b => b.Sum(v => v * v)).ToArray();
            for (var iteration = 0; iteration < FitIterations; iteration++)
            {
                var change = 0.0;
                for (var j = 0; j < basis.Length; j++)
                {
                    if (norms[j] <= 0)
                    {
                        continue;
                    }

                    double gradient = 0;
                    for (var c = 0; c < residual.Length; c++)
                    {
                        gradient += basis[j][c] * residual[c];
                    }

                    var updated = Math.Max(0, x[j] + gradient / norms[j]);
                    var step = updated - x[j];
                    if (step == 0)
                    {
                        continue;
                    }

                    for (var c = 0; c < residual.Length; c++)
                    {
                        residual[c] -= step * basis[j][c];
                    }

                    x[j] = updated;
                    change = Math.Max(change, Math.Abs(step));
                }

                if (change < 1e-9 * Math.Max(1, x.Sum()))
                {
                    break;
                }
            }

            return x;
        }

        private static double Correlation(double[] a, double[] b)
        {
            double dot = 0, aa = 0, bb = 0;
            for (var c = 0; c < a.Length; c++)
            {
                dot += a[c] * b[c];
                aa += a[c] * a[c];
                bb += b[c] * b[c];
            }

            return aa <= 0 || bb <= 0 ? 0 : dot / Math.Sqrt(aa * bb);
        }
    }
}
