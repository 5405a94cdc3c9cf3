// Stand-in for QemScan.Measurement.XraySpectrumAnalysis.SpectralAnalysisEngine, the spectrum
// analysis engine of another product, which no registry serves. It does the work for real on the
// element reference spectra it is given:
// - a measured spectrum is matched against the element references by a non-negative least-squares
//   fit (each reference scaled to unit total counts); the fitted share of each element is its
//   peak ratio, turned into weight % through each reference's count rate;
// - a weight composition is turned into peak ratios (and the live time one count takes) and a
//   spectrum is synthesised from the references in those ratios.
// Compiled into the Welteren assembly, as it implements the BasicTypes' IElementalAnalyser.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;

namespace QemScan.Measurement.XraySpectrumAnalysis
{
    /// <summary>
    /// A spectrum the engine computes, in fractional counts.
    /// </summary>
    public sealed class ComputedSpectrum
    {
        public ComputedSpectrum(double[] points, double energyPerChannelKeV, int zeroPeakChannelOffset)
        {
            Points = points;
            EnergyPerChannelKeV = energyPerChannelKeV;
            ZeroPeakChannelOffset = zeroPeakChannelOffset;
        }

        public double[] Points { get; }
        public double EnergyPerChannelKeV { get; }
        public int ZeroPeakChannelOffset { get; }
    }

    public class SpectralAnalysisEngine : IElementalAnalyser
    {
        private const int FitIterations = 200;
        private const double DefaultMnFwhmKv = 0.13;

        private Dictionary<int, ISpectrumForClassification<long>> _references = new Dictionary<int, ISpectrumForClassification<long>>();

        public IEdsSystemCalibration EdsXrayDetectorCalibration { get; set; }

        public ISemConfiguration SemConfiguration { get; private set; }

        public ElementalQuantificationParameters ElementalQuantificationParameters { get; set; } = new ElementalQuantificationParameters();

        public IEdsDetectorCalibration EdsXraySkywalkerCalibration { get; set; }

        public double MinimumElementConcentrationThreshold
        {
            get => ElementalQuantificationParameters.ElementMinimumConcentration;
            set => ElementalQuantificationParameters.ElementMinimumConcentration = value;
        }

        /// <summary>
        /// Channels below this energy (the zero peak) take no part in a fit.
        /// </summary>
        public double MinimumTemplateEnergyKv { get; set; } = 0.26;

        public IDictionary<int, bool> EnabledElements { get; set; } = new Dictionary<int, bool>();

        /// <summary>
        /// The Mn FWHM of the references last set (the detector calibration's when one is set).
        /// </summary>
        public double CurrentMnFwhmKv
        {
            get
            {
                if (EdsXraySkywalkerCalibration != null)
                {
                    return EdsXraySkywalkerCalibration.PeakSpreadModel.MnFwhm;
                }

                return EdsXrayDetectorCalibration?.CurrentMnFwhmKv
                       ?? _references.Values.Select(r => r.MnFWHMKv).FirstOrDefault(v => v != null)
                       ?? DefaultMnFwhmKv;
            }
        }

        public IElementalAnalyser CreateCopy()
        {
            var copy = (SpectralAnalysisEngine)MemberwiseClone();
            copy._references = new Dictionary<int, ISpectrumForClassification<long>>(_references);
            copy.EnabledElements = new Dictionary<int, bool>(EnabledElements);
            copy.ElementalQuantificationParameters = ElementalQuantificationParameters.Clone();
            return copy;
        }

        public void SetReferencesForConfiguration(ISemConfiguration configuration, IDictionary<int, ISpectrumForClassification<long>> spectra)
        {
            SemConfiguration = configuration;
            _references = spectra.ToDictionary(s => s.Key, s => s.Value);
            foreach (var atomicNumber in _references.Keys.Where(k => !EnabledElements.ContainsKey(k)).ToList())
            {
                EnabledElements[atomicNumber] = true;
            }
        }

        public IReadOnlyCollection<uint> AtomicNumbers()
        {
            return _references.Keys.Select(k => (uint)k).OrderBy(k => k).ToList();
        }

        public IReadOnlyCollection<Composition> AnalyseSpectrum(ISpectrumForClassification<long> spectrum)
        {
            return Analyse(spectrum.Points.Select(p => (double)p).ToArray(), spectrum.EnergyPerChannelKeV, spectrum.ZeroPeakChannelOffset);
        }

        public IReadOnlyCollection<Composition> AnalyseSpectrum(ISpectrumForClassification<double> spectrum)
        {
            return Analyse(spectrum.Points, spectrum.EnergyPerChannelKeV, spectrum.ZeroPeakChannelOffset);
        }

        /// <summary>
        /// Quantifies the mineral spectrum against the reference mineral's spectrum and chemistry:
        /// each element's weight scales by the ratio of its fitted shares. When the reference has
        /// no chemistry, or the silicon found is below the threshold, the blind analysis is given.
        /// </summary>
        public Composition AnalyseSpectrumAgainstMineralStandard(ISpectrumForClassification<long> highCountMineralSpectrum, ISpectrumForClassification<long> referenceMineralHighCountSpectrum, Composition referneceMineralComposition, double minimumSiliconWeightPercentThreshold, string mineralNameDebugJunkUnused, out bool performedBlindAnalysisOnly)
        {
            var blind = AnalyseSpectrum(highCountMineralSpectrum).FirstOrDefault();
            var reference = AnalyseSpectrum(referenceMineralHighCountSpectrum).FirstOrDefault();
            performedBlindAnalysisOnly = true;
            if (blind == null || reference == null || referneceMineralComposition?.MineralComposition == null
                || referneceMineralComposition.MineralComposition.Count == 0)
            {
                return blind;
            }

            const int silicon = 14;
            if (referneceMineralComposition.MineralComposition.TryGetValue(silicon, out var referenceSilicon)
                && referenceSilicon.ElementWeightPercentage < minimumSiliconWeightPercentThreshold)
            {
                return blind;
            }

            var result = new Composition { Confidence = blind.Confidence };
            foreach (var element in referneceMineralComposition.MineralComposition)
            {
                if (!blind.MineralComposition.TryGetValue(element.Key, out var measured)
                    || !reference.MineralComposition.TryGetValue(element.Key, out var referenceShare)
                    || referenceShare.PeakRatio.Concentration <= 0)
                {
                    continue;
                }

                var factor = measured.PeakRatio.Concentration / referenceShare.PeakRatio.Concentration;
                result.MineralComposition[element.Key] = new ElementalData(measured.ZafFactors,
                    new PeakComposition(ElementalPeak.K, measured.PeakRatio.Concentration),
                    element.Value.ElementWeightPercentage * factor);
            }

            performedBlindAnalysisOnly = false;
            return result;
        }

        /// <summary>
        /// The share of the spectrum each element's peaks have for the given weight % composition,
        /// and the live time (s) one count of such a spectrum takes.
        /// </summary>
        public SortedList<int, double> ComputePeakRatioComposition(SortedList<int, double> weightPercents, out double synthesisedLiveTimePerCount)
        {
            var countRates = new SortedList<int, double>();
            foreach (var element in weightPercents)
            {
                if (_references.TryGetValue(element.Key, out var reference))
                {
                    countRates[element.Key] = element.Value / 100.0 * CountRate(reference);
                }
            }

            var totalRate = countRates.Values.Sum();
            if (totalRate <= 0)
            {
                synthesisedLiveTimePerCount = double.PositiveInfinity;
                return new SortedList<int, double>();
            }

            synthesisedLiveTimePerCount = 1.0 / totalRate;
            var ratios = new SortedList<int, double>();
            foreach (var rate in countRates)
            {
                ratios[rate.Key] = rate.Value / totalRate;
            }

            return ratios;
        }

        /// <summary>
        /// The references mixed in the given peak ratios, scaled to the target number of counts.
        /// </summary>
        public ComputedSpectrum GenerateSpectrum(SortedList<int, double> peakRatios, long targetPhotonCount)
        {
            var template = _references.Values.FirstOrDefault();
            if (template == null)
            {
                return null;
            }

            var points = new double[template.Points.Length];
            foreach (var ratio in peakRatios)
            {
                if (!_references.TryGetValue(ratio.Key, out var reference))
                {
                    continue;
                }

                var total = (double)reference.Points.Sum();
                if (total <= 0)
                {
                    continue;
                }

                for (var c = 0; c < points.Length && c < reference.Points.Length; c++)
                {
                    points[c] += ratio.Value * targetPhotonCount * reference.Points[c] / total;
                }
            }

            return new ComputedSpectrum(points, template.EnergyPerChannelKeV, (int)template.ZeroPeakChannelOffset);
        }

        public void Dispose()
        {
            _references = new Dictionary<int, ISpectrumForClassification<long>>();
        }

        private static double CountRate(ISpectrumForClassification<long> reference)
        {
            var total = (double)reference.Points.Sum();
            var liveTime = reference.LiveTime.GetValueOrDefault();
            return liveTime > 0 ? total / liveTime : total;
        }

        private IReadOnlyCollection<Composition> Analyse(double[] measured, double energyPerChannelKeV, uint zeroPeakChannelOffset)
        {
            var elements = _references
                .Where(r => !EnabledElements.TryGetValue(r.Key, out var enabled) || enabled)
                .Where(r => r.Value.Points.Length == measured.Length && r.Value.Points.Sum() > 0)
                .OrderBy(r => r.Key).ToList();
            if (elements.Count == 0 || measured.Sum() <= 0)
            {
                return new List<Composition>();
            }

            var firstChannel = Math.Max(0, (int)Math.Ceiling(MinimumTemplateEnergyKv / energyPerChannelKeV + zeroPeakChannelOffset));
            var basis = elements.Select(e =>
            {
                var total = (double)e.Value.Points.Sum();
                return e.Value.Points.Select(p => p / total).ToArray();
            }).ToArray();

            var shares = NonNegativeLeastSquares(basis, measured, firstChannel);
            var fitted = new double[measured.Length];
            for (var j = 0; j < basis.Length; j++)
            {
                for (var c = firstChannel; c < measured.Length; c++)
                {
                    fitted[c] += shares[j] * basis[j][c];
                }
            }

            var totalShare = shares.Sum();
            var composition = new Composition { Confidence = Similarity(measured, fitted, firstChannel) };
            if (totalShare <= 0)
            {
                return new List<Composition> { composition };
            }

            // Peak ratio: the element's share of the counts. Weight: share over the element's
            // count rate, normalised.
            var weights = elements.Select((e, j) => shares[j] / CountRate(e.Value)).ToArray();
            var totalWeight = weights.Sum();
            for (var j = 0; j < elements.Count; j++)
            {
                var ratio = shares[j] / totalShare;
                if (ratio < MinimumElementConcentrationThreshold / 100.0 || ratio <= 0)
                {
                    continue;
                }

                composition.MineralComposition[elements[j].Key] = new ElementalData(new ZafFactor(1, 1, 1),
                    new PeakComposition(ElementalPeak.K, ratio), 100.0 * weights[j] / totalWeight);
            }

            return new List<Composition> { composition };
        }

        /// <summary>
        /// Coordinate descent on min |B x - y|^2 with x >= 0, over the channels from the first.
        /// </summary>
        private static double[] NonNegativeLeastSquares(double[][] basis, double[] measured, int firstChannel)
        {
            var n = basis.Length;
            var x = new double[n];
            var residual = measured.ToArray();
            for (var c = 0; c < firstChannel && c < residual.Length; c++)
            {
                residual[c] = 0;
            }

            var norms = basis.Select(b => b.Skip(firstChannel).Sum(v => v * v)).ToArray();
            for (var iteration = 0; iteration < FitIterations; iteration++)
            {
                var change = 0.0;
                for (var j = 0; j < n; j++)
                {
                    if (norms[j] <= 0)
                    {
                        continue;
                    }

                    double gradient = 0;
                    for (var c = firstChannel; c < residual.Length; c++)
                    {
                        gradient += basis[j][c] * residual[c];
                    }

                    var updated = Math.Max(0, x[j] + gradient / norms[j]);
                    var step = updated - x[j];
                    if (step == 0)
                    {
                        continue;
                    }

                    for (var c = firstChannel; c < residual.Length; c++)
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

        /// <summary>
        /// The cosine similarity of measured and fitted spectra (1 when they have the same shape).
        /// </summary>
        private static double Similarity(double[] measured, double[] fitted, int firstChannel)
        {
            double dot = 0, a = 0, b = 0;
            for (var c = firstChannel; c < measured.Length; c++)
            {
                dot += measured[c] * fitted[c];
                a += measured[c] * measured[c];
                b += fitted[c] * fitted[c];
            }

            return a <= 0 || b <= 0 ? 0 : dot / Math.Sqrt(a * b);
        }
    }
}
