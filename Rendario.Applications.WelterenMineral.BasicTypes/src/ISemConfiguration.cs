/*
 * Describes a microscope setup by beam voltage, X-ray detector and SEM type.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface ISemConfiguration
    {
        double BeamVoltageKV { get; }
        string XrayDetector { get; }
        string SemType { get; }
    }
}
