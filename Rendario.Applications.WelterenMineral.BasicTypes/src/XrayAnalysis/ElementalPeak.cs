/*
 * Lists the K, L and M X-ray line series as enum values 0, 1 and 2.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public enum ElementalPeak
    {
        K,
        L,
        M
    }
}
