using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Math.CurveFitting;
using Welteren.SpectrumProcessing.Types;

namespace Welteren.SpectrumProcessing.PeakAlignment
{
    /// <summary>
    /// Works out a detector's peak alignment and resolution from measured phase spectra of known
    /// chemistry: the main peak of each element present is located in the phase's spectrum made
    /// from the element reference spectra (true energy) and in the measured spectrum (nominal
    /// energy), main peaks within one fit window of each other as one peak; a straight line
    /// through those pairs gives gain and offset, and FWHM^2 = a + b*E through the fitted peak
    /// widths gives the resolution at Mn K-alpha.
    /// </summary>
    public sealed class SpectrumShiftFactory
    {
        private const double MnKalphaKeV = 5.8987;
        private const double MinimumWeightFraction = 0.05;
        private const double LowestPeakEnergyKeV = 0.25;
        private const double PeakWindowKeV = 0.5;
        private const double LargestShiftKeV = 0.2;
        private const double LowestMnFwhmKeV = 0.121;

        private readonly IPeakFit _peakFit;
        private readonly VoltageKv _beamVoltage;
        private readonly ICurveFitFactory _curveFitFactory;
        private readonly IPeakAlignmentResampler _resampler;

        public SpectrumShiftFactory(IPeakFit peakFit, VoltageKv beamVoltage, ICurveFitFactory curveFitFactory, IPeakAlignmentResampler resampler)
        {
            _peakFit = peakFit;
            _beamVoltage = beamVoltage;
            _curveFitFactory = curveFitFactory;
            _resampler = resampler;
        }

        public IEdsDetectorCalibration AlignElementReferencesToMineralStandards(ISemConfiguration semConfiguration,
            IReadOnlyList<MineralSpectrumChemistry> mineralSpectra,
            IDictionary<int, ISpectrumForClassification<long>> elementReferenceSpectra)
        {
            var nominal = new List<double>();
            var trueEnergy = new List<double>();
            var widthSquared = new List<double>();
            var oneLine = new List<bool>();
            double? measuredMnFwhm = null;

            foreach (var mineral in mineralSpectra.Where(m => m?.Spectrum != null))
            {
                measuredMnFwhm = measuredMnFwhm ?? mineral.Spectrum.MnFWHMKv;
                var measured = mineral.Spectrum;
                var measuredEnergies = Energies(measured.ChannelCounts.Count, measured.EnergyPerChannelKeV, measured.ZeroPeakChannelOffset);
                var measuredCounts = measured.ChannelCounts.Select(c => (double)c).ToList();

                var lines = new List<Line>();
                foreach (var element in mineral.WeightFractions.Where(e => e.Value >= MinimumWeightFraction))
                {
                    if (!elementReferenceSpectra.TryGetValue(element.Key, out var reference))
                    {
                        continue;
                    }

                    var referencePeak = MainPeak(reference);
                    if (referencePeak == null)
                    {
                        continue;
                    }

                    // The element's share of the phase's spectrum: its reference's counts per live time, by weight.
                    var liveTime = reference.LiveTime.GetValueOrDefault();
                    lines.Add(new Line(reference, referencePeak, element.Value / (liveTime > 0 ? liveTime : 1)));
                }

                if (lines.Count == 0)
                {
                    continue;
                }

                // The phase's spectrum in true energies, the references in their shares: a peak's true energy is where
                // the same fit finds it there, beside the same neighbouring lines.
                var template = lines[0].Reference;
                var trueEnergies = Energies(template.Points.Length, template.EnergyPerChannelKeV, (int)template.ZeroPeakChannelOffset);
                var expected = Enumerable.Range(0, template.Points.Length)
                    .Select(c => lines.Sum(l => c < l.Reference.Points.Length ? l.Share * l.Reference.Points[c] : 0)).ToList();

                // One measured peak is one point of the line.
                foreach (var peak in MeasuredPeaks(lines))
                {
                    var centre = peak.OrderByDescending(l => l.Share * l.Peak.Area).First().Peak.CentreKeV;
                    var truePeak = _peakFit.Fit(trueEnergies, expected, centre, PeakWindowKeV);
                    var measuredPeak = _peakFit.Fit(measuredEnergies, measuredCounts, centre, PeakWindowKeV);
                    if (truePeak == null || measuredPeak == null || System.Math.Abs(measuredPeak.CentreKeV - truePeak.CentreKeV) > LargestShiftKeV)
                    {
                        continue;
                    }

                    nominal.Add(measuredPeak.CentreKeV);
                    trueEnergy.Add(truePeak.CentreKeV);
                    widthSquared.Add(measuredPeak.FwhmKeV * measuredPeak.FwhmKeV);
                    oneLine.Add(peak.Count == 1);
                }
            }

            // A peak of several lines (S K-alpha and Pb M-alpha) lies where their ratio puts it, not the energy scale
            // alone: it is left out where peaks of one line spread far enough to make the line.
            var single = Enumerable.Range(0, nominal.Count).Where(i => oneLine[i]).ToList();
            if (Spread(single.Select(i => nominal[i]).ToList()))
            {
                nominal = single.Select(i => nominal[i]).ToList();
                trueEnergy = single.Select(i => trueEnergy[i]).ToList();
                widthSquared = single.Select(i => widthSquared[i]).ToList();
            }

            // Peaks with no real spread of energies give no gain.
            double gain = 1, offset = 0;
            if (Spread(nominal))
            {
                var line = _curveFitFactory.FitPolynomial(nominal, trueEnergy, 1);
                offset = line.Coefficients[0];
                gain = line.Coefficients[1];
            }
            else if (nominal.Count > 0)
            {
                offset = trueEnergy.Zip(nominal, (t, n) => t - n).Average();
            }

            var mnFwhm = measuredMnFwhm ?? LowestMnFwhmKeV;
            if (Spread(nominal))
            {
                var spread = _curveFitFactory.FitPolynomial(nominal, widthSquared, 1);
                var atMn = spread.Evaluate(MnKalphaKeV);
                if (atMn > 0)
                {
                    mnFwhm = System.Math.Sqrt(atMn);
                }
            }

            return new EdsDetectorCalibration(gain, offset, System.Math.Max(LowestMnFwhmKeV, mnFwhm));
        }

        private static bool Spread(IReadOnlyList<double> energies) => energies.Count > 0 && energies.Max() - energies.Min() >= PeakWindowKeV;

        /// <summary>
        /// The lines by the measured peak they make: lines within one fit window of each other come out as one peak.
        /// </summary>
        private static IEnumerable<List<Line>> MeasuredPeaks(IEnumerable<Line> lines)
        {
            var peak = new List<Line>();
            foreach (var line in lines.OrderBy(l => l.Peak.CentreKeV))
            {
                if (peak.Count > 0 && line.Peak.CentreKeV - peak.Last().Peak.CentreKeV >= PeakWindowKeV / 2)
                {
                    yield return peak;
                    peak = new List<Line>();
                }

                peak.Add(line);
            }

            if (peak.Count > 0)
            {
                yield return peak;
            }
        }

        private PeakFitResult MainPeak(ISpectrumForClassification<long> reference)
        {
            var energies = Energies(reference.Points.Length, reference.EnergyPerChannelKeV, (int)reference.ZeroPeakChannelOffset);
            var top = _beamVoltage?.Value ?? reference.BeamKeV;
            var candidates = Enumerable.Range(0, energies.Count).Where(i => energies[i] >= LowestPeakEnergyKeV && energies[i] < top).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            var highest = candidates.OrderByDescending(i => reference.Points[i]).First();
            if (reference.Points[highest] <= 0)
            {
                return null;
            }

            return _peakFit.Fit(energies, reference.Points.Select(p => (double)p).ToList(), energies[highest], PeakWindowKeV);
        }

        private static IReadOnlyList<double> Energies(int channels, double energyPerChannelKeV, int zeroPeakChannelOffset)
        {
            return Enumerable.Range(0, channels).Select(c => (c - zeroPeakChannelOffset) * energyPerChannelKeV).ToList();
        }

        /// <summary>
        /// An element's main line: its reference spectrum, the peak fitted there, and its share of the phase's spectrum.
        /// </summary>
        private sealed class Line
        {
            public Line(ISpectrumForClassification<long> reference, PeakFitResult peak, double share)
            {
                Reference = reference;
                Peak = peak;
                Share = share;
            }

            public ISpectrumForClassification<long> Reference { get; }
            public PeakFitResult Peak { get; }
            public double Share { get; }
        }
    }
}
