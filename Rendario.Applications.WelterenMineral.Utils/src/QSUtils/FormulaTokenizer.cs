/*
 * Tokenize scans the formula once, left to right, and turns each run of characters into a typed
 * token whose text is kept as written. Whitespace is skipped, and any other character it does not
 * know throws a TokenException. ChemicalFormulaParser passes the token list to Formula and throws
 * if tokens are left over afterwards. FormulaElement holds one looked-up element and its atom
 * count, and hands them back as a one-entry dictionary.
 */
using System.Collections.Generic;
using System.Text;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// Splits a chemical formula such as "(Mg0.8Fe0.2)2SiO4" or "CaSO4·2H2O" into the tokens that
    /// <see cref="Formula"/> reads: elements (with any charge, e.g. "Fe2+"), numbers, brackets,
    /// commas and the dot that adds a compound.
    /// </summary>
    public static class FormulaTokenizer
    {
        public enum TokenType
        {
            Element,
            Number,
            LeftBracket,
            RightBracket,
            Comma,
            Dot
        }

        /// <summary>
        /// Every branch moves i forward or throws, so the loop always ends. The count after an
        /// element stays in the list as a separate Number token.
        /// </summary>
        public static List<KeyValuePair<TokenType, string>> Tokenize(string formula)
        {
            var tokens = new List<KeyValuePair<TokenType, string>>();
            var i = 0;
            while (i < formula.Length)
            {
                var c = formula[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (char.IsUpper(c))
                {
                    var element = new StringBuilder().Append(c);
                    i++;
                    while (i < formula.Length && char.IsLower(formula[i]))
                        element.Append(formula[i++]);
                    // A charge such as "2+" or "+" belongs to the element, not to its count.
                    var j = i;
                    // j looks ahead without moving i, so digits that are not followed by '+' stay
                    // in place for the number branch. For "Fe2O3", j stops at 'O', so "Fe" is
                    // followed by a Number token "2".
                    while (j < formula.Length && char.IsDigit(formula[j]))
                        j++;
                    if (j < formula.Length && formula[j] == '+')
                    {
                        // The count j - i + 1 includes the '+'. For "Fe2+", i is at '2' and j is
                        // at '+', so "2+" is appended and the token is "Fe2+". For "Na+", j equals
                        // i and only "+" is appended.
                        element.Append(formula, i, j - i + 1);
                        i = j + 1;
                    }
                    tokens.Add(new KeyValuePair<TokenType, string>(TokenType.Element, element.ToString()));
                }
                else if (char.IsDigit(c))
                {
                    var start = i;
                    while (i < formula.Length && char.IsDigit(formula[i]))
                        i++;
                    // A dot between digits is a decimal point, e.g. "Fe0.5".
                    if (i + 1 < formula.Length && formula[i] == '.' && char.IsDigit(formula[i + 1]))
                    {
                        // This skips the decimal point itself, so "0.5" becomes one Number token.
                        i++;
                        while (i < formula.Length && char.IsDigit(formula[i]))
                            i++;
                    }
                    // The number stays as text here, from the first digit through any decimal
                    // part.
                    tokens.Add(new KeyValuePair<TokenType, string>(TokenType.Number, formula.Substring(start, i - start)));
                }
                else if (c == '(' || c == '[' || c == '{')
                {
                    // All three opening bracket kinds share one token type, and only the stored
                    // character tells them apart.
                    tokens.Add(new KeyValuePair<TokenType, string>(TokenType.LeftBracket, c.ToString()));
                    i++;
                }
                else if (c == ')' || c == ']' || c == '}')
                {
                    tokens.Add(new KeyValuePair<TokenType, string>(TokenType.RightBracket, c.ToString()));
                    i++;
                }
                else if (c == ',')
                {
                    tokens.Add(new KeyValuePair<TokenType, string>(TokenType.Comma, c.ToString()));
                    i++;
                }
                else if (c == '.' || c == '·' || c == '•' || c == '*')
                {
                    // A '.' reaches this branch only when the number branch did not take it as a
                    // decimal point.
                    tokens.Add(new KeyValuePair<TokenType, string>(TokenType.Dot, c.ToString()));
                    i++;
                }
                else
                {
                    // The position in the message is zero-based.
                    throw new TokenException($"Unexpected character '{c}' at position {i} in formula \"{formula}\"");
                }
            }
            return tokens;
        }
    }

    /// <summary>
    /// Raised when a formula cannot be tokenized or parsed.
    /// </summary>
    public class TokenException : System.Exception
    {
        public TokenException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A single element of a formula with its atom count (1 until a number follows it).
    /// </summary>
    internal class FormulaElement : IChemFormula
    {
        private readonly QSElement _element;
        /// <summary>
        /// The count starts at 1, so an element with no number after it counts as one atom.
        /// </summary>
        private double _multiplier = 1.0;

        public FormulaElement(string symbol)
        {
            // The symbol lookup trims the text and ignores case. It returns null for an unknown
            // symbol, which this line turns into an exception.
            _element = QSPeriodicTable.GetElement(symbol);
            if (_element == null)
            {
                throw new TokenException($"Unknown element \"{symbol}\"");
            }
        }

        public void SetMultiplier(double value)
        {
            _multiplier = value;
        }

        public System.Collections.Generic.Dictionary<QSElement, double> Elements()
        {
            // Each call builds a new dictionary, so a caller can change it without changing this
            // element.
            return new System.Collections.Generic.Dictionary<QSElement, double> { { _element, _multiplier } };
        }
    }
}
