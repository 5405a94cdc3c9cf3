/*
 * Declares a service that turns a grain's area and perimeter length into one value.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface IESDCalculationService
    {
        double Calculate(double greensArea, double perimeterLength);
    }
}
