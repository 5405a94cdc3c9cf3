/*
 * Parses a list of chemical formula tokens into a tree of nested formulae and element leaves, then
 * totals how much of each element the formula holds. The constructor consumes tokens from the
 * front of the caller's list, so the parent and every nested Formula share one list and advance
 * through it together. Brackets and dots start nested formulae, numbers scale the last compound,
 * and commas close one alternative group and start another. Elements() asks each child for its own
 * totals, merges them, applies the multiplier and splits the result across the comma groups,
 * either evenly or with geometric weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// Contains all the formula required for parsing a chemical formula string.
    /// </summary>
    internal class Formula : IChemFormula
    {
        /// <summary>
        /// A list of all the compounds defined in the scope of this formula.
        /// </summary>
        private readonly List<IChemFormula> _currentCompound;
        /// <summary>
        /// A list of seperations of the compounds. Following the formula TiO,Ti a list [[Ti,O],[Ti]].
        /// </summary>
        private readonly List<List<IChemFormula>> _subFormulae;
        /// <summary>
        /// A multiplier to the final quantities of the elements.
        /// </summary>
        private double _multiplier;

        private readonly ChemicalFormulaParser.AmbiguousElementStyle _ambiguousElementStyle;

        /// <summary>
        /// Set once a comma is seen; Elements() only uses geometric weighting when this is true.
        /// </summary>
        private bool elementalSplittingRequired;

        public Formula(List<KeyValuePair<FormulaTokenizer.TokenType, string>> tokens, ChemicalFormulaParser.AmbiguousElementStyle ambiguousElements)
        {
            if (tokens.Count == 0)
            {
                throw new TokenException("No tokens to parse!");
            }

            _ambiguousElementStyle = ambiguousElements;
            _currentCompound = new List<IChemFormula>();
            _subFormulae = new List<List<IChemFormula>>();
            // Starts at 1 so a compound counts once unless a following number token replaces it
            // through SetMultiplier.
            _multiplier = 1.0;
            var token = tokens[0].Key;
            // The loop stops before a right bracket without removing it, so the caller that opened
            // the bracket can check for it and remove it.
            while (tokens.Count > 0 && token != FormulaTokenizer.TokenType.RightBracket)
            {
                if (token == FormulaTokenizer.TokenType.LeftBracket)
                {
                    tokens.RemoveAt(0);
                    _currentCompound.Add(new Formula(tokens,ambiguousElements));
                    if (tokens[0].Key != FormulaTokenizer.TokenType.RightBracket)
                    {
                        throw new TokenException("Expected close bracket");
                    }
                    tokens.RemoveAt(0);
                }
                else if (token == FormulaTokenizer.TokenType.Comma)
                {
                    // A new list is created rather than clearing the old one, because _subFormulae
                    // keeps a reference to the group just stored.
                    this._subFormulae.Add(_currentCompound);
                    _currentCompound = new List<IChemFormula>();
                    tokens.RemoveAt(0);
                    elementalSplittingRequired = true;
                }
                else if (token == FormulaTokenizer.TokenType.Number)
                {
                    var multiplier = double.Parse(tokens[0].Value);
                    // The number applies to the compound added just before it. For "O2", the O
                    // element gets a multiplier of 2.
                    _currentCompound[_currentCompound.Count - 1].SetMultiplier(multiplier);
                    tokens.RemoveAt(0);
                }
                else if (token == FormulaTokenizer.TokenType.Element)
                {
                    // Leading and trailing '+' and digits are stripped, so a token such as "Fe2+"
                    // becomes "Fe".
                    var elemName = tokens[0].Value.Trim('+', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                    _currentCompound.Add(new FormulaElement(elemName));
                    tokens.RemoveAt(0);
                }
                else if (token == FormulaTokenizer.TokenType.Dot)
                {
                    // Compounds of elements are defined following the formula [CuSO4]2Cl. This allows for complex 
                    // formula such as Sr12[Si54Al42O192] to be easily defined. The '.' token allows a 
                    // compound to be added.
                    tokens.RemoveAt(0);
                    var type = tokens[0].Key;
                    var multiplier = 1.0;
                    if (type == FormulaTokenizer.TokenType.Number)
                    {
                        multiplier = double.Parse(tokens[0].Value);
                        tokens.RemoveAt(0);
                    }
                    // The nested formula consumes every token up to a right bracket or the end.
                    // For "CuSO4.5H2O", the 5 is read first and the nested formula holds H2O with
                    // a multiplier of 5.
                    var f = new Formula(tokens, ambiguousElements);
                    f._multiplier *= multiplier;
                    _currentCompound.Add(f);
                }

                if (tokens.Count > 0)
                {
                    token = tokens[0].Key;
                }
            }
            // The final group is always added, so this level ends with one more group than it had
            // commas.
            this._subFormulae.Add(_currentCompound);
        }

        /// <summary>
        /// Overwrites the multiplier rather than multiplying it.
        /// </summary>
        public void SetMultiplier(double value)
        {
            _multiplier = value;
        }

        /// <summary>
        /// A class storing an element and the number of atoms for it.
        /// </summary>
        internal class ElementAtomicNumber
        {
            internal ElementAtomicNumber(QSElement e, double concentration)
            {
                this.Element = e;
                this.Concentration = concentration;
            }

            public QSElement Element { get; private set; }
            public double Concentration { get; private set; }

            /// <summary>
            /// Used when an element shows up in more than one compound, so its counts are summed.
            /// </summary>
            public void AddConcentration(double c)
            {
                this.Concentration += c;
            }
        }

        /// <summary>
        /// Calculates the elements present in the formula.
        /// </summary>
        /// <returns></returns>
        public Dictionary<QSElement, double> Elements()
        {
            var elements = new List<ElementAtomicNumber>();
            foreach (var list in this._subFormulae)
            {
                foreach (var compound in list)
                {
                    var subFormula = compound.Elements();
                    foreach (var elem in subFormula.Keys)
                    {
                        // The linear search keeps elements in the order they first appear, and the
                        // geometric weights below depend on that order.
                        var element = elements.FindIndex(e => e.Element == elem);
                        if (element == -1)
                        {
                            elements.Add(new ElementAtomicNumber(elem, subFormula[elem]));
                        }
                        else
                        {
                            elements[element].AddConcentration(subFormula[elem]);
                        }
                    }
                }
            }

            var dict = elements.ToDictionary(e => e.Element, e => e.Concentration);
            // The weights are 1, 1/2, 1/4, … in order of each element's first appearance, divided
            // by their sum. For example, with Ti then O each counted 1, the sum is 1.5, giving Ti
            // about 0.667 and O about 0.333, each times _multiplier.
            if (elementalSplittingRequired && _ambiguousElementStyle == ChemicalFormulaParser.AmbiguousElementStyle.Geometric)
            {
                var sum = 0.0;
                var multiplier = 1.0;
                foreach (var elem in elements)
                {
                    sum += multiplier;
                    multiplier = multiplier / 2.0;
                }

                multiplier = 1.0;
                foreach (var elem in elements)
                {
                    dict[elem.Element] = dict[elem.Element] * this._multiplier * multiplier / sum;
                    multiplier = multiplier / 2.0;
                }
            }
            else
            {
                foreach (var elem in elements)
                {
                    // The even split divides by the number of groups. For "TiO,Ti", Ti totals 2
                    // and O totals 1 across two groups, giving Ti 1.0 and O 0.5. With no comma,
                    // the divisor is 1.
                    dict[elem.Element] = dict[elem.Element] * this._multiplier / this._subFormulae.Count;
                }
            }

            return dict.ToDictionary();
        }

    }
}
