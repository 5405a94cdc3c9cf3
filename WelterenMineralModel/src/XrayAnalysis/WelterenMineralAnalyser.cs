/*
 * SetReferencesForConfiguration builds all the state the analysis needs: a reference list of
 * end-member spectra plus variation spectra made by adding element spectra, a template spectrum
 * used for synthetic spectra and as an MnFWHM fallback, and the enabled set, which it resets to
 * the solutions flagged as enabled. Until it has run there are no references, so every analysis
 * returns nothing. All three analysis entry points go through Matches, which keeps the enabled and
 * allowed references, builds a Gram matrix over the channels above the zero-peak cutoff, narrows
 * them to a pool of at most eight, and fits every combination up to the size limit. Settings are
 * stored and returned as JSON round-trip copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.XrayAnalysis.WelterenMineralAnalysis
{
    /// <summary>
    /// Matches a measured spectrum against the reference spectra of the end members of the enabled
    /// solid solutions (and their element-exchange variations): each combination of up to
    /// MaxNumMineralsPerSpectrum references is fitted to the spectrum by non-negative least squares;
    /// its spectral match is the cosine similarity of the fit and the spectrum. Combinations are
    /// ranked by their mismatch (1 - match), divided by AllowFewerMineralsPerSpectrumFactor once
    /// per mineral beyond the first, so more minerals have to leave less unexplained.
    /// </summary>
    public class WelterenMineralAnalyser : IWelterenMineralAnalyser
    {
        private const double ZeroPeakCutoffEnergyKv = 0.26;
        /// <summary>
        /// With the default three minerals per spectrum, a pool of 8 gives 8 + 28 + 56 = 92
        /// combinations to fit per spectrum.
        /// </summary>
        private const int CandidatePoolSize = 8;
        /// <summary>
        /// An upper bound on coordinate-descent sweeps; FitAmounts stops sooner once the amounts
        /// settle.
        /// </summary>
        private const int FitIterations = 100;
        private const double DefaultMnFwhmKv = 0.13;

        /// <summary>
        /// One fitting reference. A variation keeps the solid solution of the end member it was
        /// derived from, and Points holds that spectrum's counts as doubles over every channel.
        /// </summary>
        private sealed class Reference
        {
            public MineralVariationId Id;
            public SolidSolutionName SolidSolution;
            public double[] Points;
        }

        private List<Reference> _references = new List<Reference>();
        private Dictionary<int, ISpectrumForClassification<long>> _elementSpectra = new Dictionary<int, ISpectrumForClassification<long>>();
        private List<SolidSolutionSpecification> _solidSolutions = new List<SolidSolutionSpecification>();
        private HashSet<SolidSolutionName> _enabledSolidSolutions = new HashSet<SolidSolutionName>();
        private ISpectrumForClassification<long> _template;
        private WelterenMineralSettings _settings = DefaultSettings();

        public IEdsSystemCalibration EdsXrayDetectorCalibration { get; set; }

        public ISemConfiguration SemConfiguration { get; private set; }

        public IEdsDetectorCalibration EdsXraySkywalkerCalibration { get; set; }

        public double BeamVoltageKV => SemConfiguration?.BeamVoltageKV ?? 0;

        /// <summary>
        /// Precedence: detector peak-spread model, then system calibration, then the template
        /// spectrum, then the built-in default.
        /// </summary>
        public double MnFWHM => EdsXraySkywalkerCalibration?.PeakSpreadModel.MnFwhm
                                ?? EdsXrayDetectorCalibration?.CurrentMnFwhmKv
                                ?? _template?.MnFWHMKv
                                ?? DefaultMnFwhmKv;

        public IEnumerable<SolidSolutionName> SolidSolutionNames => _solidSolutions.Select(s => s.Name).ToList();

        public IEnumerable<SolidSolutionName> EnabledSolidSolutions
        {
            // Both accessors copy, so the caller and the analyser never share the set; the setter
            // does not check the names against the known solid solutions.
            get => _enabledSolidSolutions.ToList();
            set => _enabledSolidSolutions = new HashSet<SolidSolutionName>(value);
        }

        /// <summary>
        /// A copy: changing the returned settings takes effect only when they are set back.
        /// </summary>
        public WelterenMineralSettings Settings
        {
            // The JSON round trip keeps only the members that Json.NET serialises.
            get => Copy(_settings);
            set => _settings = Copy(value);
        }

        public void SetReferencesForConfiguration(ISemConfiguration configuration,
            IEnumerable<KeyValuePair<int, ISpectrumForClassification<long>>> elementSpectra,
            IEnumerable<KeyValuePair<MineralVariationIdStandard, ISpectrumForClassification<long>>> mineralSpectra,
            IEnumerable<SolidSolutionSpecification> solidSolutions,
            IEnumerable<ElementExchangeGroupVariation> elementExchangeGroups)
        {
            SemConfiguration = configuration;
            // ToDictionary throws on a duplicate key, in this call and in the next.
            _elementSpectra = elementSpectra.ToDictionary(e => e.Key, e => e.Value);
            var mineralSpectraById = mineralSpectra.ToDictionary(m => (MineralVariationId)m.Key, m => m.Value);
            // The first mineral spectrum in enumeration order, or else the first element spectrum;
            // null when both are empty.
            _template = mineralSpectraById.Values.Concat(_elementSpectra.Values).FirstOrDefault();
            _solidSolutions = solidSolutions.ToList();

            var references = new List<Reference>();
            foreach (var solidSolution in _solidSolutions)
            {
                foreach (var endMember in solidSolution.EndMembers)
                {
                    // An end member without a spectrum is skipped together with all of its
                    // variations.
                    if (!mineralSpectraById.TryGetValue(endMember, out var spectrum))
                    {
                        continue;
                    }

                    references.Add(new Reference { Id = endMember, SolidSolution = solidSolution.Name, Points = spectrum.Points.Select(p => (double)p).ToArray() });
                    // elementExchangeGroups is enumerated again for each end member.
                    foreach (var variation in elementExchangeGroups.Where(v => Equals(v.ReferenceMineralVariationId, endMember)))
                    {
                        var points = VariationSpectrum(spectrum, variation);
                        // A variation is left out when one of its elements has no usable element
                        // spectrum.
                        if (points != null)
                        {
                            references.Add(new Reference { Id = variation.VariationId, SolidSolution = solidSolution.Name, Points = points });
                        }
                    }
                }
            }

            _references = references;
            // Any earlier enable or disable calls are discarded here.
            _enabledSolidSolutions = new HashSet<SolidSolutionName>(_solidSolutions.Where(s => s.Enabled).Select(s => s.Name));
        }

        public IMineralCombinationMatch AnalyseSpectrum(ISpectrumForClassification<long> spectrum)
        {
            // No solutions are disallowed and the unknown filter is on; the result is the
            // best-ranked match, or null.
            return Matches(spectrum, Enumerable.Empty<SolidSolutionName>(), true).FirstOrDefault();
        }

        public IMineralCombinationMatch AnalyseSpectrumWithMineralConstraint(ISpectrumForClassification<long> spectrum,
            IEnumerable<SolidSolutionName> disallowedSolidSolutions, bool applyUnknownFilter)
        {
            return Matches(spectrum, disallowedSolidSolutions, applyUnknownFilter).FirstOrDefault();
        }

        public IList<IMineralCombinationMatch> GetPossibleMatches(ISpectrumForClassification<long> spectrum, int maxResults,
            bool discardUnknownSolutions, IEnumerable<SolidSolutionName> disallowedSolidSolutions)
        {
            return Matches(spectrum, disallowedSolidSolutions ?? Enumerable.Empty<SolidSolutionName>(), discardUnknownSolutions)
                .Take(maxResults).ToList();
        }

        public ISpectrumForClassification<long> GenerateSyntheticSpectrum(IReadOnlyDictionary<MineralVariationId, double> composition, double spectrumScale)
        {
            // With no template there are zero channels and the synthetic spectrum is empty.
            var channels = _template?.Points.Length ?? 0;
            var points = new double[channels];
            foreach (var part in composition)
            {
                // Looked up by identity or by unique string; the first matching reference wins.
                var reference = _references.FirstOrDefault(r => ReferenceEquals(r.Id, part.Key) || r.Id.AsUniqueString == part.Key.AsUniqueString);
                if (reference == null)
                {
                    continue;
                }

                // Each reference is normalised to a unit total, so a part contributes Value ×
                // spectrumScale counts in all; for example 0.5 × 1000 spreads 500 counts in the
                // reference's shape.
                var total = reference.Points.Sum();
                for (var c = 0; c < channels && c < reference.Points.Length && total > 0; c++)
                {
                    points[c] += part.Value * spectrumScale * reference.Points[c] / total;
                }
            }

            // Counts are rounded and negatives clipped to zero; with no template the spectrum uses
            // 0.02 keV per channel and a zero offset.
            return new Spectrum(points.Select(p => (long)Math.Round(Math.Max(0, p))), _template?.BeamKeV ?? BeamVoltageKV,
                _template?.EnergyPerChannelKeV ?? 0.02, _template?.MnFWHMKv, (int)(_template?.ZeroPeakChannelOffset ?? 0), null, null, 0);
        }

        public void ResetToDefault()
        {
            _settings = DefaultSettings();
            _enabledSolidSolutions = new HashSet<SolidSolutionName>(_solidSolutions.Where(s => s.Enabled).Select(s => s.Name));
        }

        public void SetAllSolidSolutionsEnabled(bool enabled)
        {
            _enabledSolidSolutions = enabled
                ? new HashSet<SolidSolutionName>(_solidSolutions.Select(s => s.Name))
                : new HashSet<SolidSolutionName>();
        }

        public bool SetSolidSolutionEnabled(SolidSolutionName solidSolutionName, bool enabled)
        {
            // An unknown name is rejected with false and leaves the set unchanged.
            if (!_solidSolutions.Any(s => s.Name.Equals(solidSolutionName)))
            {
                return false;
            }

            if (enabled)
            {
                _enabledSolidSolutions.Add(solidSolutionName);
            }
            else
            {
                _enabledSolidSolutions.Remove(solidSolutionName);
            }

            return true;
        }

        public bool GetSolidSolutionEnabled(SolidSolutionName solidSolutionName)
        {
            return _enabledSolidSolutions.Contains(solidSolutionName);
        }

        [Obsolete]
        public void DumpAllReferenceSpectraToFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var reference in _references)
            {
                // One file per reference, named after its solution and id with '*' replaced by
                // '+', holding one invariant-culture value per line.
                File.WriteAllLines(Path.Combine(folder, $"{reference.SolidSolution.AsString}-{reference.Id.AsUniqueString}.txt".Replace('*', '+')),
                    reference.Points.Select(p => p.ToString(CultureInfo.InvariantCulture)));
            }
        }

        public void Dispose()
        {
            // The fields are replaced rather than nulled, so later calls find no candidates
            // instead of failing.
            _references = new List<Reference>();
            _elementSpectra = new Dictionary<int, ISpectrumForClassification<long>>();
        }

        /// <summary>
        /// The combinations that fit the spectrum, best first. With the unknown filter, those whose
        /// spectral match is below the unclassified threshold are left out.
        /// </summary>
        private IEnumerable<IMineralCombinationMatch> Matches(ISpectrumForClassification<long> spectrum,
            IEnumerable<SolidSolutionName> disallowedSolidSolutions, bool applyUnknownFilter)
        {
            // The settings are read once, so the whole call uses a single consistent set.
            var settings = _settings;
            var measured = spectrum.Points.Select(p => (double)p).ToArray();
            // The first fitted channel lies just above the zero-peak cutoff, shifted by the
            // spectrum's offset; for example, at 0.01 keV per channel with offset 5 it is ceil(26)
            // + 5 = 31.
            var firstChannel = Math.Max(0, (int)Math.Ceiling(ZeroPeakCutoffEnergyKv / spectrum.EnergyPerChannelKeV) + (int)spectrum.ZeroPeakChannelOffset);
            var measuredTotal = measured.Skip(firstChannel).Sum();
            var disallowed = new HashSet<SolidSolutionName>(disallowedSolidSolutions);
            // A candidate must have the same channel count as the measured spectrum and counts
            // above the cutoff, which keeps the normalisation below from dividing by zero.
            var candidates = _references
                .Where(r => _enabledSolidSolutions.Contains(r.SolidSolution) && !disallowed.Contains(r.SolidSolution))
                .Where(r => r.Points.Length == measured.Length && r.Points.Skip(firstChannel).Sum() > 0)
                .ToList();
            if (candidates.Count == 0 || measuredTotal <= 0)
            {
                return Enumerable.Empty<IMineralCombinationMatch>();
            }

            // Each reference scaled to unit counts over the fitted channels, so a fitted amount is
            // the number of counts the reference explains.
            var basis = candidates.Select(r =>
            {
                var total = r.Points.Skip(firstChannel).Sum();
                // Channels below the cutoff are zeroed, so no later sum or dot product sees them.
                return r.Points.Select((p, c) => c < firstChannel ? 0.0 : p / total).ToArray();
            }).ToArray();
            // The Gram matrix is symmetric, so each lower-triangle entry is mirrored to the upper
            // triangle.
            var gram = new double[basis.Length, basis.Length];
            var projections = new double[basis.Length];
            for (var i = 0; i < basis.Length; i++)
            {
                projections[i] = Dot(basis[i], measured, firstChannel);
                for (var j = 0; j <= i; j++)
                {
                    gram[i, j] = gram[j, i] = Dot(basis[i], basis[j], firstChannel);
                }
            }

            var measuredNormSquared = Dot(measured, measured, firstChannel);

            // The pool: the references the fit over all candidates uses most, then those that
            // alone match best.
            var all = Enumerable.Range(0, basis.Length).ToArray();
            var allAmounts = FitAmounts(gram, projections, all);
            // Distinct keeps the first occurrence, so references used in the overall fit, largest
            // amount first, take precedence over the best single matches (projection over basis
            // norm), up to CandidatePoolSize.
            var pool = all.Where(i => allAmounts[i] > 0).OrderByDescending(i => allAmounts[i])
                .Concat(all.OrderByDescending(i => projections[i] / Math.Sqrt(gram[i, i])))
                .Distinct().Take(CandidatePoolSize).ToArray();

            // At least one mineral is always allowed.
            var maxMinerals = Math.Max(1, settings.MaxNumMineralsPerSpectrum);
            // The factor is clamped to at most 1; zero or a negative value disables the penalty
            // for extra minerals.
            var fewerFactor = settings.AllowFewerMineralsPerSpectrumFactor > 0 ? Math.Min(1.0, settings.AllowFewerMineralsPerSpectrumFactor) : 1.0;
            var fits = new List<Tuple<double, IMineralCombinationMatch>>();
            foreach (var combination in Combinations(pool, maxMinerals))
            {
                // Each combination is refitted on its own; amounts is indexed by basis position
                // and stays zero outside the combination.
                var amounts = FitAmounts(gram, projections, combination);
                // Because each basis vector sums to 1, an amount is a count, and dividing by the
                // measured total gives the fraction of counts it explains.
                var concentrations = combination.Select(i => amounts[i] / measuredTotal).ToArray();
                // A zero amount means the fit dropped that reference, and the smaller combination
                // without it is already tried, so the larger one is skipped.
                if (concentrations.Any(c => c <= 0 || c < settings.MinimumMineralConcentrationPerSpectrum))
                {
                    continue;
                }

                // explained is the dot product of the fit with the spectrum, and fittedNormSquared
                // is the squared norm of the fit.
                double explained = 0, fittedNormSquared = 0;
                foreach (var i in combination)
                {
                    explained += amounts[i] * projections[i];
                    foreach (var j in combination)
                    {
                        fittedNormSquared += amounts[i] * amounts[j] * gram[i, j];
                    }
                }

                // Cosine similarity of the fit and the spectrum over the fitted channels; 0 when
                // either is all zero.
                var spectralMatch = measuredNormSquared <= 0 || fittedNormSquared <= 0 ? 0 : explained / Math.Sqrt(measuredNormSquared * fittedNormSquared);
                if (applyUnknownFilter && spectralMatch < settings.UnclassifiedSpectralMatchThreshold)
                {
                    continue;
                }

                // The sum of absolute residuals over the fitted channels.
                var rawError = 0.0;
                for (var c = firstChannel; c < measured.Length; c++)
                {
                    var fitted = combination.Sum(i => amounts[i] * basis[i][c]);
                    rawError += Math.Abs(measured[c] - fitted);
                }

                var compositions = new Dictionary<MineralVariationId, double>();
                for (var k = 0; k < combination.Length; k++)
                {
                    var id = candidates[combination[k]].Id;
                    // Concentrations are summed when two candidates share an id, as an end member
                    // listed under two solid solutions does.
                    compositions[id] = (compositions.TryGetValue(id, out var earlier) ? earlier : 0) + concentrations[k];
                }

                var names = combination.Select(i => candidates[i].SolidSolution.AsString).Distinct().ToList();
                var match = new MineralCombinationMatch(compositions, spectralMatch, rawError, concentrations.Sum(), combination.Length, names, (long)measuredTotal);
                // The score is the mismatch divided by fewerFactor once per extra mineral; for
                // example, two minerals at match 0.95 score 0.05 / 0.9 ≈ 0.0556, so one mineral at
                // 0.945 (0.055) ranks above them.
                fits.Add(Tuple.Create((1 - spectralMatch) / Math.Pow(fewerFactor, combination.Length - 1), (IMineralCombinationMatch)match));
            }

            // OrderBy is stable, so equal scores keep their combination order, with smaller
            // combinations first.
            return fits.OrderBy(f => f.Item1).Select(f => f.Item2).ToList();
        }

        /// <summary>
        /// Coordinate descent on min |B x - y|^2 with x >= 0 over the chosen references, from their
        /// Gram matrix and projections of the spectrum.
        /// </summary>
        private static double[] FitAmounts(double[,] gram, double[] projections, int[] chosen)
        {
            // Sized to the whole basis so results can be indexed by candidate position; entries
            // outside the chosen set stay zero.
            var x = new double[projections.Length];
            for (var iteration = 0; iteration < FitIterations; iteration++)
            {
                var change = 0.0;
                foreach (var j in chosen)
                {
                    // A reference with a zero norm has no coordinate to solve, so its amount stays
                    // 0.
                    if (gram[j, j] <= 0)
                    {
                        continue;
                    }

                    // The projection minus the Gram matrix times x, which is the residual's dot
                    // product with reference j.
                    var gradient = projections[j];
                    foreach (var k in chosen)
                    {
                        gradient -= gram[j, k] * x[k];
                    }

                    // The exact minimiser along coordinate j, clipped at zero, and used at once by
                    // the later coordinates in the same sweep.
                    var updated = Math.Max(0, x[j] + gradient / gram[j, j]);
                    change = Math.Max(change, Math.Abs(updated - x[j]));
                    x[j] = updated;
                }

                // Stops once the largest change in a sweep is under 1e-9 of the total amount, or
                // of 1 when the total is smaller.
                if (change < 1e-9 * Math.Max(1, chosen.Sum(j => x[j])))
                {
                    break;
                }
            }

            return x;
        }

        private static IEnumerable<int[]> Combinations(int[] pool, int maxSize)
        {
            // Sizes run upward, so all single references come first; sizes larger than the pool
            // are never tried.
            for (var size = 1; size <= Math.Min(maxSize, pool.Length); size++)
            {
                foreach (var combination in Combinations(pool, size, 0))
                {
                    yield return combination;
                }
            }
        }

        private static IEnumerable<int[]> Combinations(int[] pool, int size, int start)
        {
            if (size == 0)
            {
                yield return new int[0];
                yield break;
            }

            // The bound leaves enough later pool entries to fill the remaining size - 1 places;
            // combinations come out in pool order.
            for (var i = start; i <= pool.Length - size; i++)
            {
                foreach (var rest in Combinations(pool, size - 1, i + 1))
                {
                    yield return new[] { pool[i] }.Concat(rest).ToArray();
                }
            }
        }

        private static double Dot(double[] a, double[] b, int firstChannel)
        {
            var sum = 0.0;
            // Only channels that both arrays have, from the first fitted channel on.
            for (var c = firstChannel; c < a.Length && c < b.Length; c++)
            {
                sum += a[c] * b[c];
            }

            return sum;
        }

        /// <summary>
        /// The reference spectrum with each changed element's reference spectrum added (or taken
        /// away) in proportion to the change of its weight fraction; null when an element has no
        /// reference spectrum.
        /// </summary>
        private double[] VariationSpectrum(ISpectrumForClassification<long> referenceSpectrum, ElementExchangeGroupVariation variation)
        {
            var points = referenceSpectrum.Points.Select(p => (double)p).ToArray();
            var total = points.Sum();
            foreach (var change in variation.AssayChanges)
            {
                var element = QSPeriodicTable.GetElement(change.Key.AsString);
                if (element == null || !_elementSpectra.TryGetValue(element.AtomicNumber, out var elementSpectrum)
                    || elementSpectrum.Points.Length != points.Length)
                {
                    return null;
                }

                var elementTotal = (double)elementSpectrum.Points.Sum();
                // Assay values are in percent; a change from 2 to 5 adds 0.03 × the reference's
                // total counts, spread in the element's spectral shape, and a fall subtracts
                // instead.
                var fraction = (change.Value.FinalValue - change.Value.InitialValue) / 100.0;
                for (var c = 0; c < points.Length && elementTotal > 0; c++)
                {
                    points[c] += fraction * total * elementSpectrum.Points[c] / elementTotal;
                }
            }

            // Subtracting an element can push channels below zero, so those channels are clipped
            // to 0.
            return points.Select(p => Math.Max(0, p)).ToArray();
        }

        private static WelterenMineralSettings DefaultSettings()
        {
            return new WelterenMineralSettings
            {
                AllowFewerMineralsPerSpectrumFactor = 0.9,
                MaxNumMineralsPerSpectrum = 3,
                MinimumMineralConcentrationPerSpectrum = 0.1,
                UnclassifiedSpectralMatchThreshold = 0.9,
                MaximumOvervoltageRatio = 1.0,
                NonUniformProcessingReferenceEnergyKv = 1.0
            };
        }

        private static WelterenMineralSettings Copy(WelterenMineralSettings settings)
        {
            return JsonConvert.DeserializeObject<WelterenMineralSettings>(JsonConvert.SerializeObject(settings));
        }
    }
}
