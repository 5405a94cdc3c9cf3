using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    /// <summary>
    /// The elements hydrogen to uranium by symbol, name and atomic number, with their standard
    /// atomic weights and electron backscatter coefficients, and the calibrated backscatter
    /// (8-bit BSE grey level) of a composition.
    /// </summary>
    public static class QSPeriodicTable
    {
        /// <summary>
        /// Elements in order of atomic number; entry i holds Z = i + 1.
        /// </summary>
        public static readonly IReadOnlyList<QSElement> ElementsByNumber = new List<QSElement>
        {
            Element("H", 1, 1.008, "Hydrogen"),
            Element("He", 2, 4.0026, "Helium"),
            Element("Li", 3, 6.94, "Lithium"),
            Element("Be", 4, 9.0122, "Beryllium"),
            Element("B", 5, 10.81, "Boron"),
            Element("C", 6, 12.011, "Carbon"),
            Element("N", 7, 14.007, "Nitrogen"),
            Element("O", 8, 15.999, "Oxygen"),
            Element("F", 9, 18.998, "Fluorine"),
            Element("Ne", 10, 20.180, "Neon"),
            Element("Na", 11, 22.990, "Sodium"),
            Element("Mg", 12, 24.305, "Magnesium"),
            Element("Al", 13, 26.982, "Aluminium"),
            Element("Si", 14, 28.085, "Silicon"),
            Element("P", 15, 30.974, "Phosphorus"),
            Element("S", 16, 32.06, "Sulfur"),
            Element("Cl", 17, 35.45, "Chlorine"),
            Element("Ar", 18, 39.948, "Argon"),
            Element("K", 19, 39.098, "Potassium"),
            Element("Ca", 20, 40.078, "Calcium"),
            Element("Sc", 21, 44.956, "Scandium"),
            Element("Ti", 22, 47.867, "Titanium"),
            Element("V", 23, 50.942, "Vanadium"),
            Element("Cr", 24, 51.996, "Chromium"),
            Element("Mn", 25, 54.938, "Manganese"),
            Element("Fe", 26, 55.845, "Iron"),
            Element("Co", 27, 58.933, "Cobalt"),
            Element("Ni", 28, 58.693, "Nickel"),
            Element("Cu", 29, 63.546, "Copper"),
            Element("Zn", 30, 65.38, "Zinc"),
            Element("Ga", 31, 69.723, "Gallium"),
            Element("Ge", 32, 72.630, "Germanium"),
            Element("As", 33, 74.922, "Arsenic"),
            Element("Se", 34, 78.971, "Selenium"),
            Element("Br", 35, 79.904, "Bromine"),
            Element("Kr", 36, 83.798, "Krypton"),
            Element("Rb", 37, 85.468, "Rubidium"),
            Element("Sr", 38, 87.62, "Strontium"),
            Element("Y", 39, 88.906, "Yttrium"),
            Element("Zr", 40, 91.224, "Zirconium"),
            Element("Nb", 41, 92.906, "Niobium"),
            Element("Mo", 42, 95.95, "Molybdenum"),
            Element("Tc", 43, 98, "Technetium"),
            Element("Ru", 44, 101.07, "Ruthenium"),
            Element("Rh", 45, 102.91, "Rhodium"),
            Element("Pd", 46, 106.42, "Palladium"),
            Element("Ag", 47, 107.87, "Silver"),
            Element("Cd", 48, 112.41, "Cadmium"),
            Element("In", 49, 114.82, "Indium"),
            Element("Sn", 50, 118.71, "Tin"),
            Element("Sb", 51, 121.76, "Antimony"),
            Element("Te", 52, 127.60, "Tellurium"),
            Element("I", 53, 126.90, "Iodine"),
            Element("Xe", 54, 131.29, "Xenon"),
            Element("Cs", 55, 132.91, "Caesium"),
            Element("Ba", 56, 137.33, "Barium"),
            Element("La", 57, 138.91, "Lanthanum"),
            Element("Ce", 58, 140.12, "Cerium"),
            Element("Pr", 59, 140.91, "Praseodymium"),
            Element("Nd", 60, 144.24, "Neodymium"),
            Element("Pm", 61, 145, "Promethium"),
            Element("Sm", 62, 150.36, "Samarium"),
            Element("Eu", 63, 151.96, "Europium"),
            Element("Gd", 64, 157.25, "Gadolinium"),
            Element("Tb", 65, 158.93, "Terbium"),
            Element("Dy", 66, 162.50, "Dysprosium"),
            Element("Ho", 67, 164.93, "Holmium"),
            Element("Er", 68, 167.26, "Erbium"),
            Element("Tm", 69, 168.93, "Thulium"),
            Element("Yb", 70, 173.05, "Ytterbium"),
            Element("Lu", 71, 174.97, "Lutetium"),
            Element("Hf", 72, 178.49, "Hafnium"),
            Element("Ta", 73, 180.95, "Tantalum"),
            Element("W", 74, 183.84, "Tungsten"),
            Element("Re", 75, 186.21, "Rhenium"),
            Element("Os", 76, 190.23, "Osmium"),
            Element("Ir", 77, 192.22, "Iridium"),
            Element("Pt", 78, 195.08, "Platinum"),
            Element("Au", 79, 196.97, "Gold"),
            Element("Hg", 80, 200.59, "Mercury"),
            Element("Tl", 81, 204.38, "Thallium"),
            Element("Pb", 82, 207.2, "Lead"),
            Element("Bi", 83, 208.98, "Bismuth"),
            Element("Po", 84, 209, "Polonium"),
            Element("At", 85, 210, "Astatine"),
            Element("Rn", 86, 222, "Radon"),
            Element("Fr", 87, 223, "Francium"),
            Element("Ra", 88, 226, "Radium"),
            Element("Ac", 89, 227, "Actinium"),
            Element("Th", 90, 232.04, "Thorium"),
            Element("Pa", 91, 231.04, "Protactinium"),
            Element("U", 92, 238.03, "Uranium"),
        };

        private static readonly Dictionary<string, QSElement> BySymbol =
            ElementsByNumber.ToDictionary(e => e.Symbol, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, QSElement> ByName =
            ElementsByNumber.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The calibrated 8-bit BSE scale is fixed by three standards: quartz at 42, copper at 130
        /// and gold at 232. Between them the grey level follows the quadratic through these points
        /// in the mean backscatter coefficient.
        /// </summary>
        private static readonly Tuple<string, double>[] CalibrationStandards =
        {
            Tuple.Create("SiO2", 42.0),
            Tuple.Create("Cu", 130.0),
            Tuple.Create("Au", 232.0)
        };

        private static double[] _standardCoefficients;

        /// <summary>
        /// The element with this symbol (any case), or null.
        /// </summary>
        public static QSElement GetElement(string symbol)
        {
            if (symbol == null)
                return null;
            QSElement element;
            return BySymbol.TryGetValue(symbol.Trim(), out element) ? element : null;
        }

        /// <summary>
        /// The element with this atomic number, or null outside 1..92.
        /// </summary>
        public static QSElement GetElement(int atomicNumber)
        {
            return atomicNumber >= 1 && atomicNumber <= ElementsByNumber.Count ? ElementsByNumber[atomicNumber - 1] : null;
        }

        /// <summary>
        /// The element with this English name (any case), or null.
        /// </summary>
        public static QSElement GetElementByName(string name)
        {
            if (name == null)
                return null;
            QSElement element;
            return ByName.TryGetValue(name.Trim(), out element) ? element : null;
        }

        /// <summary>
        /// Mean backscatter coefficient of a composition given as weight (percentage or fraction)
        /// per atomic number; the weights are normalised, so they need not sum to 100.
        /// </summary>
        public static double GetBackscatterCoefficient(IDictionary<int, double> weightsByAtomicNumber)
        {
            var total = weightsByAtomicNumber.Values.Sum();
            if (total <= 0)
                throw new ArgumentException("The composition has no weight", nameof(weightsByAtomicNumber));
            return weightsByAtomicNumber.Sum(kv =>
            {
                var element = GetElement(kv.Key);
                if (element == null)
                    throw new ArgumentOutOfRangeException(nameof(weightsByAtomicNumber), kv.Key, "Unknown atomic number");
                return kv.Value / total * element.BackscatterCoefficient;
            });
        }

        /// <summary>
        /// Calibrated backscatter of a composition (weight per atomic number) as an 8-bit grey
        /// level on the 0-255 scale, clamped to that range.
        /// </summary>
        public static double GetCalibratedBackscatter(IDictionary<int, double> weightsByAtomicNumber)
        {
            var eta = GetBackscatterCoefficient(weightsByAtomicNumber);
            var c = StandardCoefficients;
            var value = c[0] + c[1] * eta + c[2] * eta * eta;
            return Math.Max(0.0, Math.Min(255.0, value));
        }

        /// <summary>
        /// Quadratic a + b.eta + c.eta^2 through the three calibration standards.
        /// </summary>
        private static double[] StandardCoefficients
        {
            get
            {
                if (_standardCoefficients == null)
                {
                    var parser = new ChemicalFormulaParser();
                    var x = CalibrationStandards.Select(s => GetBackscatterCoefficient(
                        parser.ParseWeightPercentage(s.Item1).ToDictionary(kv => kv.Key.AtomicNumber, kv => kv.Value))).ToArray();
                    var y = CalibrationStandards.Select(s => s.Item2).ToArray();
                    // Lagrange form of the quadratic expanded into its coefficients.
                    var coefficients = new double[3];
                    for (var i = 0; i < 3; i++)
                    {
                        var j = (i + 1) % 3;
                        var k = (i + 2) % 3;
                        var d = y[i] / ((x[i] - x[j]) * (x[i] - x[k]));
                        coefficients[0] += d * x[j] * x[k];
                        coefficients[1] -= d * (x[j] + x[k]);
                        coefficients[2] += d;
                    }
                    _standardCoefficients = coefficients;
                }
                return _standardCoefficients;
            }
        }

        /// <summary>
        /// Backscatter coefficient of a pure element by Reuter's fit
        /// (eta = -0.0254 + 0.016 Z - 1.86e-4 Z^2 + 8.3e-7 Z^3). Density, oxide conversion and the
        /// melting and boiling points are not tabulated here (NaN).
        /// </summary>
        private static QSElement Element(string symbol, int atomicNumber, double atomicWeight, string name)
        {
            double z = atomicNumber;
            var eta = -0.0254 + 0.016 * z - 1.86e-4 * z * z + 8.3e-7 * z * z * z;
            return new QSElement(symbol, atomicNumber, atomicWeight, name, double.NaN, double.NaN, double.NaN, double.NaN, eta);
        }
    }
}
