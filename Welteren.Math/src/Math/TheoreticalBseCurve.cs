using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Welteren.Math
{
    public interface ITheoreticalBseCurve
    {
        double GetExpectedBseValueForMaterial(string materialChemicalFormula);
    }

    /// <summary>
    /// Provide us back the expected value when provided the chemical equation
    /// </summary>
    public class TheoreticalBseCurve : PolynomialCurve, ITheoreticalBseCurve
    {
        /// <summary>
        /// The x values are formula-based estimates and the y values are measured BSE values, as
        /// built by TheoreticalBseCurveFactory.
        /// </summary>
        public TheoreticalBseCurve(double[] x, double[] y, int polynomialOrder)
        : base(x, y, polynomialOrder)
        {

        }
        /// <summary>
        /// Provide us back the expected value when provided the chemical equation
        /// </summary>
        /// <param name="materialChemicalFormula"></param>
        /// <returns></returns>
        public double GetExpectedBseValueForMaterial(string materialChemicalFormula)
        {
            // The input must go through the same formula estimate that produced the curve's X
            // values, or the evaluation would sit on a different axis.
            var input = TheoreticalBseCurveFactory.GetEstimatedBseForMaterial(materialChemicalFormula);
            return Evaluate(input);
        }
    }
}
