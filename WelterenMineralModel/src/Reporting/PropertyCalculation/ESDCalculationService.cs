using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace PropertyCalculation
{
    /// <summary>
    /// Equivalent diameter from area and perimeter, 4A/P: a circle's own diameter, smaller for
    /// elongated or ragged shapes. Zero when there is no perimeter.
    /// </summary>
    public class ESDCalculationService : IESDCalculationService
    {
        public double Calculate(double greensArea, double perimeterLength)
        {
            return perimeterLength > 0 ? 4.0 * greensArea / perimeterLength : 0.0;
        }
    }
}
