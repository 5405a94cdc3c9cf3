/*
 * Single-member enum, so WeightedLeastSquares is value 0 and therefore the default.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public enum QuantificationStep
    {
        WeightedLeastSquares
    }
}
