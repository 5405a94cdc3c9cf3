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
    }
}
