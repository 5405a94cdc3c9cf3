/*
 * Immutable pair linking a calibrated BSE percentage to a measured BSE percentage; both values are
 * set once in the constructor.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.BseCalibration
{
    public class BseCalibrationMapping
    {
        public double CalibratedBsePercent { get; }

        public double MeasuredBsePercent { get; }

        public BseCalibrationMapping(double calibratedBsePercent, double measuredBsePercent)
        {
            CalibratedBsePercent = calibratedBsePercent;
            MeasuredBsePercent = measuredBsePercent;
        }
    }
}
