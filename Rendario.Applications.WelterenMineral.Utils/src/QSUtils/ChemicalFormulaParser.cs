using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// Parses chemical formulae into atom proportions, weight percentages and mean atomic number.
    /// </summary>
    public class ChemicalFormulaParser
    {
        /// <summary>
        /// How elements separated by commas ("(Fe,Mg)2SiO4") share their site: evenly, or with
        /// halving weights in the order they appear.
        /// </summary>
        public enum AmbiguousElementStyle
        {
            Even,
            Geometric
        }

        /// <summary>
        /// Atoms per formula unit of each element.
        /// </summary>
        public Dictionary<QSElement, double> ParseAtomicProportions(string chemicalFormula, AmbiguousElementStyle ambiguousElements = AmbiguousElementStyle.Even)
        {
            using (CultureBlock.UseInvariantCulture())
            {
                var tokens = FormulaTokenizer.Tokenize(chemicalFormula);
                var formula = new Formula(tokens, ambiguousElements);
                if (tokens.Count > 0)
                {
                    throw new TokenException("Unexpected close bracket");
                }
                return formula.Elements();
            }
        }

        /// <summary>
        /// Weight percentage of each element (summing to 100).
        /// </summary>
        public Dictionary<QSElement, double> ParseWeightPercentage(string chemicalFormula, AmbiguousElementStyle ambiguousElements = AmbiguousElementStyle.Even)
        {
            var atoms = ParseAtomicProportions(chemicalFormula, ambiguousElements);
            var totalWeight = atoms.Sum(a => a.Value * a.Key.AtomicWeight);
            return atoms.ToDictionary(a => a.Key, a => a.Value * a.Key.AtomicWeight / totalWeight * 100.0);
        }

        /// <summary>
        /// Mean atomic number of the formula, weighted by mass fraction or, when
        /// <paramref name="atomicFraction"/> is set, by atom fraction.
        /// </summary>
        public double GetMeanAtomicNumberFromChemicalFormula(string chemicalFormula, bool atomicFraction)
        {
            var proportions = atomicFraction ? ParseAtomicProportions(chemicalFormula) : ParseWeightPercentage(chemicalFormula);
            var total = proportions.Values.Sum();
            return proportions.Sum(p => p.Key.AtomicNumber * p.Value) / total;
        }
    }
}
