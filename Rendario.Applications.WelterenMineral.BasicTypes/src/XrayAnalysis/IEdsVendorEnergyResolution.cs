/*
 * Holds one settable, nullable MnFWHM value, so a missing value is represented as null.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public interface IEdsVendorEnergyResolution
    {
        double? MnFWHM { get; set; }
    }
}
