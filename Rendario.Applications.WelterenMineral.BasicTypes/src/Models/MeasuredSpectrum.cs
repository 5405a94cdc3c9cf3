using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// Spectrum built from a channel count list or its compressed bytes; TotalCounts is computed
    /// once and kept in step with the counts array.
    /// </summary>
    public class MeasuredSpectrum : ISpectrum
    {
        private long[] _channelCounts;

        /// <summary>
        /// Shared setup for both public constructors; ChannelCounts and TotalCounts stay unset
        /// until a SetChannelCounts overload runs.
        /// </summary>
        private MeasuredSpectrum(SystemConfiguration systemConfiguration, double energyPerChannelKeV, int zeroPeakChannelOffset, double? liveTime, double? realTime, double zeroPeakEnergyOffsetKv, double mnFwhmKv)
        {
            ZeroPeakChannelOffset = zeroPeakChannelOffset;
            EnergyPerChannelKeV = energyPerChannelKeV;
            // Beam voltage is copied from the configuration at construction, so later
            // configuration changes do not reach this spectrum.
            BeamKeV = systemConfiguration.BeamVoltageKeV;
            LiveTime = liveTime;
            RealTime = realTime;
            ZeroPeakEnergyOffsetKeV = zeroPeakEnergyOffsetKv;
            MnFWHMKv = mnFwhmKv;
        }

        /// <summary>
        /// Create MeasuedSpectrum from uncompressed (ranged) list of counts
        /// </summary>
        /// <param name="energyPerChannelKeV"></param>
        /// <param name="zeroPeakChannelOffset"></param>
        /// <param name="liveTime"></param>
        /// <param name="realTime"></param>
        /// <param name="zeroPeakEnergyOffsetKv"></param>
        /// <param name="channelCounts"></param>
        /// <param name="mnFwhmKv"></param>
        public MeasuredSpectrum(SystemConfiguration systemConfiguration, double energyPerChannelKeV, int zeroPeakChannelOffset, double? liveTime, double? realTime, double zeroPeakEnergyOffsetKv, IReadOnlyList<long> channelCounts, double mnFwhmKv)
            : this(systemConfiguration, energyPerChannelKeV, zeroPeakChannelOffset, liveTime, realTime, zeroPeakEnergyOffsetKv, mnFwhmKv)
        {
            SetChannelCounts(channelCounts);
        }

        /// <summary>
        /// Used by <see cref="MeasuredSpectrum(SystemConfiguration, double, int, double?, double?, double, IReadOnlyList{long}, double)" /> constructor
        /// </summary>
        /// <param name="channelCounts"></param>
        private void SetChannelCounts(IReadOnlyList<long> channelCounts)
        {
            // TotalCounts is summed once here; the counts are never reassigned afterwards, so the
            // sum does not go stale.
            _channelCounts = channelCounts.ToArrayIfNotAlready();
            TotalCounts = _channelCounts.FastSum();
        }

        /// <summary>
        /// Create MeasuedSpectrum from (ranged) list of counts that is compressed and stored in a byte array
        /// </summary>
        /// <param name="energyPerChannelKeV"></param>
        /// <param name="zeroPeakChannelOffset"></param>
        /// <param name="liveTime"></param>
        /// <param name="realTime"></param>
        /// <param name="zeroPeakEnergyOffsetKv"></param>
        /// <param name="channelCountsCompressedBytes"></param>
        /// <param name="mnFwhmKv"></param>
        public MeasuredSpectrum(SystemConfiguration systemConfiguration, double energyPerChannelKeV, int zeroPeakChannelOffset, double? liveTime, double? realTime, double zeroPeakEnergyOffsetKv, byte[] channelCountsCompressedBytes, double mnFwhmKv)
            : this(systemConfiguration, energyPerChannelKeV, zeroPeakChannelOffset, liveTime, realTime, zeroPeakEnergyOffsetKv, mnFwhmKv)
        {
            SetChannelCounts(channelCountsCompressedBytes);
        }

        /// <summary>
        /// Used by <see cref="MeasuredSpectrum(SystemConfiguration, double, int, double?, double?, double, byte[], double)"/> constructor
        /// </summary>
        /// <param name="channelCountsCompressedBytes"></param>
        private void SetChannelCounts(byte[] channelCountsCompressedBytes)
        {
            // The bytes must hold a GZip-compressed serialized list of longs; a different payload
            // fails here, inside the constructor.
            _channelCounts = GZip.Unzip<IReadOnlyList<long>>(channelCountsCompressedBytes).ToArrayIfNotAlready();
            TotalCounts = _channelCounts.FastSum();
        }

        public IReadOnlyList<long> ChannelCounts => _channelCounts;

        public long TotalCounts { get; private set; }

        public int ZeroPeakChannelOffset { get; }

        /// <summary>
        /// Kept alongside the integer channel offset so the unrounded energy offset is not lost.
        /// </summary>
        public double? ZeroPeakEnergyOffsetKeV { get; } // Should only differ from ZeroPeakChannelOffset due rounding

        public double BeamKeV { get; }

        public double EnergyPerChannelKeV { get; }

        public double? LiveTime { get; }

        public double? RealTime { get; }

        public ISpectrumForClassification<long> SpectrumForClassification
        {
            // A new classification view is created on every read, so cache it if it is used
            // repeatedly.
            get { return new SpectrumForClassification(this); }
        }

        public double? MnFWHMKv { get; }
    }
}
