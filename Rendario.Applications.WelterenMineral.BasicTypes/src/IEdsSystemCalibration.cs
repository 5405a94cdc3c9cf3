/*
 * Exposes an optional Mn FWHM, a count rate calibration and a spectral engine calibration.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface IEdsSystemCalibration
    {
        double? CurrentMnFwhmKv { get; }

        double CountRateCalibration { get; }
        
        ISystemLegacyConfiguration SpectralEngineCalibration { get; }
    }
}
