using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Channel counts plus calibration; it can also act as its own down-sampled classification
    /// view.
    /// </summary>
    public class Spectrum : ISpectrum, ISpectrumForClassification<long>
    {
        private const double AllowableBeamEnergyDifference = 0.001;
        private const double AllowableEnergyPerChannelDifference = 0.000001;
        public IReadOnlyList<long> ChannelCounts { get; private set; }
        public long TotalCounts { get; private set; }
        /// <summary>
        /// This indicated the offset in the channels that contains the zero energy peak.
        /// </summary>
        public int ZeroPeakChannelOffset { get; private set; }
        /// <summary>
        /// This specifies the x-offset of the zero peak to be ignored during quantification processing.
        /// This can also be calculated from ZeroPeakChannelOffset, but is supplied in the system configuration
        /// so it can be supplied here instead
        /// </summary>
        public double? ZeroPeakEnergyOffsetKeV { get; private set; }
        /// <summary>
        /// The voltage of the electron beam in kV
        /// </summary>
        public double BeamKeV { get; private set; }
        /// <summary>
        /// The energy contribution in keV of each spectral channel
        /// </summary>
        public double EnergyPerChannelKeV { get; private set; }
        /// <summary>
        /// The amount of live time for this spectrum in seconds. This is included to facilitate saving changes in
        /// a zip package. The QEM SEM does not supply this value.
        /// </summary>
        public double? LiveTime { get; private set; }
        public double? RealTime { get; private set; }

        private Lazy<SpectrumForClassification> _spectrumForClassification;

        public Spectrum(
            IEnumerable<long> points, 
            double beamKv, double energyPerChannelKv, 
            double? mnFwhmKv, 
            int zeroPeakChannelOffset,
            double? liveTime,
            double? realTime,
            double  zeroPeakEnergyOffsetKv)
        {
            // A beam voltage of 0 is accepted and skips the comparison with the channel width
            // below.
            if (beamKv < 0) throw new ArgumentException($"The beam voltage ({beamKv}kV) must be positive.");
            if (energyPerChannelKv <= 0) throw new ArgumentException($"The energy per channel ({energyPerChannelKv}kV) must be positive.");
            if (beamKv > 0 && beamKv < energyPerChannelKv)
            {
                throw new ArgumentException($"The beam voltage ({beamKv}kv) is always expected to be larger than the energy resolution of a single channel ({energyPerChannelKv}kV) - you may have the parameters backward");
            }
            if (mnFwhmKv != null)
            {
                if (mnFwhmKv <= 0) throw new ArgumentOutOfRangeException(nameof(mnFwhmKv), "Must be positive");
                // Any value below 0.12 kV is rejected, which also covers the non-positive check
                // above.
                if (mnFwhmKv.Value < 0.12)
                {
                    throw new ArgumentOutOfRangeException(nameof(mnFwhmKv), $"Real Mn FWHM values are always greater than 0.12kV since the theoretical EDS limit is around 121eV (you supplied {mnFwhmKv}keV)");
                }
            }
            // The counts are copied to an array owned by this object; Add changes it in place.
            var channelCountsFinal = points.ToArray();
            ChannelCounts = channelCountsFinal;
            TotalCounts = channelCountsFinal.FastSum();
            BeamKeV = beamKv;
            EnergyPerChannelKeV = energyPerChannelKv;
            MnFWHMKv = mnFwhmKv;
            // An energy offset of 0 with a non-zero channel offset is treated as not supplied and
            // derived: 20 channels at 0.005 keV gives -0.1 keV.
            if (zeroPeakEnergyOffsetKv == 0 && zeroPeakChannelOffset != 0)
            {
                //finish the calculation
                zeroPeakEnergyOffsetKv = -(zeroPeakChannelOffset * energyPerChannelKv);
            }
            ZeroPeakChannelOffset = zeroPeakChannelOffset;
            ZeroPeakEnergyOffsetKeV = zeroPeakEnergyOffsetKv;
            LiveTime = liveTime;
            RealTime = realTime;
            // Checked after the properties are assigned, so the exception is thrown from a partly
            // set-up object.
            if (zeroPeakChannelOffset >= ChannelCounts.Count)
            {
                throw new ArgumentException($"The zero peak channel offset {zeroPeakChannelOffset} must be less than the number of channels {ChannelCounts.Count}");
            }

            InitializeSpectrumForClassification();
        }

        public Spectrum(ISpectrum source):this(
            points: source.ChannelCounts, 
            beamKv: source.BeamKeV, 
            energyPerChannelKv: source.EnergyPerChannelKeV, 
            mnFwhmKv: source.MnFWHMKv,
            zeroPeakChannelOffset: source.ZeroPeakChannelOffset,
            liveTime:source.LiveTime,
            realTime:source.RealTime,
            zeroPeakEnergyOffsetKv:source.ZeroPeakEnergyOffsetKeV ?? 0d)
        {
        }

        /// <summary>
        /// Sums another compatible spectrum into this one; an empty or null spectrum is ignored.
        /// </summary>
        public void Add(ISpectrum other, double edsDwellTimeMs)
        {
            if (other == null || other.ChannelCounts == null || other.ChannelCounts.Count == 0)
            {
                return;
            }

            // Channel count, beam energy, zero offset and channel width must match within
            // tolerance, or the sums would put counts at the wrong energies.
            if (ChannelCounts.Count != other.ChannelCounts.Count
                || !BeamKeV.AlmostEquals(other.BeamKeV, AllowableBeamEnergyDifference)
                || ZeroPeakChannelOffset != other.ZeroPeakChannelOffset
                || EnergyPerChannelKeV.AlmostEquals(other.EnergyPerChannelKeV, AllowableEnergyPerChannelDifference) == false
                )
            {
                throw new NotSupportedException("Only spectra with the same properties may be added together");

            }


            // The cast works because the constructor always stores a long[]; other must also hold
            // a long[] or this throws.
            AddSpectrum((long[])ChannelCounts, (long[])other.ChannelCounts);
            TotalCounts += other.TotalCounts;
            // The Lazy is dropped and recreated, so the classification view reflects the summed
            // counts.
            _spectrumForClassification = null;
            InitializeSpectrumForClassification();
            // A null time stays null; if the other spectrum has no time, the dwell time in ms is
            // added as seconds.
            if (LiveTime != null)
            {
                LiveTime = other.LiveTime != null ? 
                    LiveTime + other.LiveTime : 
                    LiveTime + edsDwellTimeMs / 1000.0;
            }
            if (RealTime != null)
            {
                RealTime = other.RealTime != null ? 
                    RealTime + other.RealTime : 
                    RealTime + edsDwellTimeMs / 1000.0;
            }
        }

        private static void AddSpectrum(long[] accumulator, long[] spectrumToAdd)
        {
            accumulator.ElementWiseAdd(spectrumToAdd);
        }

        /// <summary>
        /// This property downsamples the data for use with mineral analysis (especially if the spectrum is just a 
        /// be-doped spectrum). You can also use the Min Channel and Max Channel to ROI within the downsampled data. 
        /// </summary>
        public ISpectrumForClassification<long> SpectrumForClassification => _spectrumForClassification.Value;
        public double? MnFWHMKv { get; protected set; }

        #region Object Lifecycle

        /// <summary>
        /// Creates the lazy view only once; the down-sampling itself runs on first access.
        /// </summary>
        private void InitializeSpectrumForClassification()
        {
            if (_spectrumForClassification == null)
            {
                _spectrumForClassification = new Lazy<SpectrumForClassification>(() => new SpectrumForClassification(this));
            }
        }

        #endregion

        /// <summary>
        /// These explicit members send classification consumers to the down-sampled data, not the
        /// raw channels.
        /// </summary>
        long[] ISpectrumForClassification<long>.Points => _spectrumForClassification.Value.Points;
        uint ISpectrumForClassification<long>.ZeroPeakChannelOffset => (uint)_spectrumForClassification.Value.ZeroPeakChannelOffset;
        double ISpectrumForClassification<long>.BeamKeV => _spectrumForClassification.Value.BeamKeV;
        double ISpectrumForClassification<long>.EnergyPerChannelKeV => _spectrumForClassification.Value.EnergyPerChannelKeV;
    }


}
