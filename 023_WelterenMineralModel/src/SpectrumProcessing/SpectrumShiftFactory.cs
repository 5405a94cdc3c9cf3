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
    /// chemistry: the main peak of each element present is located in the element's reference
    /// spectrum (true energy) and in the measured spectrum (nominal energy); a straight line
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
            double? measuredMnFwhm = null;

            foreach (var mineral in mineralSpectra.Where(m => m?.Spectrum != null))
            {
                measuredMnFwhm = measuredMnFwhm ?? mineral.Spectrum.MnFWHMKv;
                var measured = mineral.Spectrum;
                var measuredEnergies = Energies(measured.ChannelCounts.Count, measured.EnergyPerChannelKeV, measured.ZeroPeakChannelOffset);
                var measuredCounts = measured.ChannelCounts.Select(c => (double)c).ToList();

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

                    var measuredPeak = _peakFit.Fit(measuredEnergies, measuredCounts, referencePeak.CentreKeV, PeakWindowKeV);
                    if (measuredPeak == null || System.Math.Abs(measuredPeak.CentreKeV - referencePeak.CentreKeV) > LargestShiftKeV)
                    {
                        continue;
                    }

                    nominal.Add(measuredPeak.CentreKeV);
                    trueEnergy.Add(referencePeak.CentreKeV);
                    widthSquared.Add(measuredPeak.FwhmKeV * measuredPeak.FwhmKeV);
                }
            }

            double gain = 1, offset = 0;
            if (nominal.Distinct().Count() >= 2)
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
            if (nominal.Distinct().Count() >= 2)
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
    }
}
