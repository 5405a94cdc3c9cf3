/*
 * Exposes an optimal conversion range as a RangeData of double and an on/off switch for electron
 * counting.
 */
using Rendario.Applications.Common.Types;

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapElectronCounting
    {
        RangeData<double> OptimalConversionRange { get; }
        bool Enabled { get; set; }
    }
}
