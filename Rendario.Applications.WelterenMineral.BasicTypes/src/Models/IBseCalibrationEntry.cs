/*
 * Pairs a measured BSE percentage with its calibrated value.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public interface IBseCalibrationEntry
    {
        double MeasuredBsePercent { get; }
        double CalibratedBsePercent { get; }
    }
}
