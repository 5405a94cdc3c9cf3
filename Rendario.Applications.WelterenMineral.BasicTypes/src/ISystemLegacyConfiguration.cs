/*
 * Holds five settable double values, reached from IEdsSystemCalibration as its spectral engine
 * calibration.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface ISystemLegacyConfiguration
    {

        double A { get; set; }

        double B { get; set; }

        double C { get; set; }

        double D { get; set; }

        double E { get; set; }
    }
}
