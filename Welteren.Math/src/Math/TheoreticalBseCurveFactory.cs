using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Welteren.Math
{
    public static class TheoreticalBseCurveFactory
    {
        /// <summary>
        /// Each material's X is the backscatter value estimated from its formula, and its Y is its
        /// measured BSE value. The fit therefore predicts a measurement from the chemistry.
        /// </summary>
        public static ITheoreticalBseCurve ComputeTheoreticalBseCurve(IEnumerable<MeasuredMaterial> measuredMaterials, int polynomialOrder)
        {
            // Fewer than 2 materials cannot define a curve.
            if (measuredMaterials.Count() <= 1)
              throw new ArgumentException("You must supply 2 or more measured materials", "measuredMaterials");

            // You need to invert the X and Y as you are throwing in the known values as the Y axis
            var chemXYMap = measuredMaterials.Select(o => new
            { 
                X = GetEstimatedBseForMaterial(o.MaterialChemicalFormula), 
                Y = o.MeasuredBseValue,
            }).ToList();

            return new TheoreticalBseCurve(chemXYMap.Select(o => o.X).ToArray(), chemXYMap.Select(o => o.Y).ToArray(),
                polynomialOrder);
        }

        public static ITheoreticalBseCurve ComputeTheoreticalBseCurve(IEnumerable<MeasuredMaterial> measuredMaterials)
        {
            // Polynomial order is terms-1
            var polynomialOrder = measuredMaterials.Count() - 1;
            return ComputeTheoreticalBseCurve(measuredMaterials, polynomialOrder);
        }
        /// <summary>
        /// This is also called by TheoreticalBseCurve, so the curve is built from and evaluated
        /// against the same estimate.
        /// </summary>
        public static double GetEstimatedBseForMaterial(string materialChemicalFormula)
        {
            var parser = new ChemicalFormulaParser();

            // Get the weight percentages of each atoms in the material
            var weightPercentages = parser.ParseWeightPercentage(materialChemicalFormula);

            // Move the values to an integer property 
            var weightsArray = new Dictionary<int, double>();
            foreach (var atomWeight in weightPercentages)
            {
                // Dictionary.Add throws if the parser yields the same atomic number twice.
                weightsArray.Add(atomWeight.Key.AtomicNumber, atomWeight.Value);
            }

            return QSPeriodicTable.GetCalibratedBackscatter(weightsArray);
        }
    }

    /// <summary>
    /// The expected chemical formula and the expected reading for that element
    /// </summary>
    public class MeasuredMaterial
    {
        public string MaterialChemicalFormula { get; }
        public double MeasuredBseValue { get; }
        public MeasuredMaterial(string materialChemicalFormula, double measuredBseValue)
        {
            MaterialChemicalFormula = materialChemicalFormula;
            MeasuredBseValue = measuredBseValue;
        }
    }
}
