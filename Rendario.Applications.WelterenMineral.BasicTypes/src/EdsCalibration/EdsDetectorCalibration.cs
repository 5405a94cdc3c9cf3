using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration.PeakAlignment;

namespace Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration
{
    /// <summary>
    /// How wide a peak comes out on the detector, given as the FWHM at Mn K-alpha in keV.
    /// </summary>
    public interface IPeakSpreadModel
    {
        double MnFwhm { get; }
    }

    /// <summary>
    /// The peak alignment (energy scale) and resolution of one measurement's X-ray detector:
    /// a measured channel of nominal energy E holds the true energy Gain * E + OffsetKeV.
    /// </summary>
    public interface IEdsDetectorCalibration
    {
        double Gain { get; }

        double OffsetKeV { get; }

        IPeakSpreadModel PeakSpreadModel { get; }

        /// <summary>
        /// Copies of the (true energy) reference spectra put onto this detector's energy scale.
        /// </summary>
        IDictionary<TKey, ISpectrumForClassification<long>> ApplyCalibrationToSpectra<TKey>(IPeakAlignmentResampler resampler, IDictionary<TKey, ISpectrumForClassification<long>> spectra);

        ISpectrum ApplyCalibrationToSpectrum(IPeakAlignmentResampler resampler, ISpectrum spectrum);
    }

    public sealed class PeakSpreadModel : IPeakSpreadModel
    {
        public PeakSpreadModel(double mnFwhm)
        {
            MnFwhm = mnFwhm;
        }

        public double MnFwhm { get; }
    }

    public sealed class EdsDetectorCalibration : IEdsDetectorCalibration
    {
        public EdsDetectorCalibration(double gain, double offsetKeV, double mnFwhmKeV)
        {
            Gain = gain;
            OffsetKeV = offsetKeV;
            PeakSpreadModel = new PeakSpreadModel(mnFwhmKeV);
        }

        public double Gain { get; }

        public double OffsetKeV { get; }

        public IPeakSpreadModel PeakSpreadModel { get; }

        public IDictionary<TKey, ISpectrumForClassification<long>> ApplyCalibrationToSpectra<TKey>(IPeakAlignmentResampler resampler, IDictionary<TKey, ISpectrumForClassification<long>> spectra)
        {
            return spectra.ToDictionary(s => s.Key, s => (ISpectrumForClassification<long>)Calibrated(resampler, s.Value));
        }

        public ISpectrum ApplyCalibrationToSpectrum(IPeakAlignmentResampler resampler, ISpectrum spectrum)
        {
            return Calibrated(resampler, spectrum.SpectrumForClassification);
        }

        private Spectrum Calibrated(IPeakAlignmentResampler resampler, ISpectrumForClassification<long> spectrum)
        {
            var counts = resampler.Resample(spectrum, Gain, OffsetKeV);
            return new Spectrum(counts, spectrum.BeamKeV, spectrum.EnergyPerChannelKeV, PeakSpreadModel.MnFwhm,
                (int)spectrum.ZeroPeakChannelOffset, spectrum.LiveTime, spectrum.RealTime, 0);
        }

        public override string ToString() => $"gain {Gain:F5}, offset {OffsetKeV:F4} keV, Mn FWHM {PeakSpreadModel.MnFwhm:F4} keV";
    }
}
