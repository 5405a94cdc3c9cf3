/*
 * None is value 0, so a default-initialized SpectrumSampling means None.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public enum SpectrumSampling
    {
        None,
        HighEnergy
    }
}
