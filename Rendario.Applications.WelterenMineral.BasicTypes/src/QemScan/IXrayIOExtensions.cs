using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.QemScan
{
    public static class IXrayIOExtensions
    {
        /// <summary>
        /// Zero peak position as an energy, which is negative for a positive offset: 0.005 keV per
        /// channel with offset 20 gives -0.1 keV.
        /// </summary>
        public static double ZeroPeakEnergyOffsetKv(this IXrayIO xrayIO)
        {
            // NaN rather than an exception, so a missing device gives no usable offset.
            if (xrayIO == null) return double.NaN;
            return -xrayIO.ChannelEnergyKeV * xrayIO.ZeroPeakChannelOffset;
        }

        /// <summary>
        /// The spectrum at idx with the file's acquisition values and the given times; read into
        /// buffer when one is given. Null when nothing could be read.
        /// </summary>
        public static Spectrum GetSpectrum(this IXrayIO xrayIO, uint idx, double? liveTime, double? realTime, long[] buffer)
        {
            var counts = buffer == null ? xrayIO.GetSpectrumAsLong(idx) : xrayIO.GetSpectrumAsLong(idx, buffer);
            if (counts == null) return null;
            return new Spectrum(counts, xrayIO.BeamVoltageKeV, xrayIO.ChannelEnergyKeV, xrayIO.MnFwHmKv > 0 ? xrayIO.MnFwHmKv : (double?)null,
                xrayIO.ZeroPeakChannelOffset, liveTime, realTime, xrayIO.ZeroPeakEnergyOffsetKv());
        }
    }
}
