/*
 * Lists the kinds a backscatter range can be assigned: unused, background, porosity or organics.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public enum BseRangeType
    {
        Unused,
        Background,
        Porosity,
        Organics
    }
}
