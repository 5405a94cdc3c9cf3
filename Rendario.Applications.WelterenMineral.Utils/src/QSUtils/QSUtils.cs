/*
 * Describes chemical elements as immutable records and puts them in order. QSElement holds the
 * per-element data passed to its constructor and attaches X-ray line energies, looked up by atomic
 * number in a static table whose row index equals that number. XrayEnergy groups those energies
 * into K, L and M line objects behind the shared ILine interface, so callers can pick a line by
 * ElementLine and list its labelled values. QSElementComparer orders elements by name, symbol,
 * atomic number or weight, and QSElement's own CompareTo and Equals go through its shared
 * name-ordered instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    public sealed class QSElement : IComparable, IComparable<QSElement>
    {
        /// <summary>
        /// Stores the given values as they are, with no checks, then attaches the X-ray energy row
        /// for the atomic number. For example, atomicNumber 26 picks the row commented Fe, so
        /// Energy.K.DefaultValue is 6403.84 and Energy.L.DefaultValue is 705.0.
        /// </summary>
        public QSElement(string symbol, int atomicNumber, double atomicWeight, string name, double density, double oxideConversion, double meltingPoint, double boilingPoint, double backscatterCoefficient)
        {
            Symbol = symbol;
            AtomicNumber = atomicNumber;
            AtomicWeight = atomicWeight;
            Name = name;
            Density = density;
            OxideConversion = oxideConversion;
            MeltingPoint = meltingPoint;
            BoilingPoint = boilingPoint;
            BackscatterCoefficient = backscatterCoefficient;

            // Index 0 of the table is a NaN-filled entry, so the lower bound skips it. Zero,
            // negative or too-large atomic numbers leave Energy null rather than throwing.
            if (atomicNumber >= 1 && atomicNumber < XrayEnergies.Count)
            {
                Energy = XrayEnergies[atomicNumber];
            }
        }

        public string Symbol { get; }

        public string Name { get; }

        public int AtomicNumber { get; }

        public double AtomicWeight { get; }

        public double Density { get; }

        public double OxideConversion { get; }

        public double BoilingPoint { get; }

        public double MeltingPoint { get; }

        public double BackscatterCoefficient { get; }

        /// <summary>
        /// Null when the constructor's atomic number had no row in XrayEnergies, so callers must
        /// check before reading K, L or M.
        /// </summary>
        public XrayEnergy Energy { get; }

        public override string ToString() => Symbol;

        /// <summary>
        /// Equality uses the name-ordered comparer through CompareTo, so "Iron" and "IRON" count as
        /// equal because the name comparison ignores case.
        /// </summary>
        public override bool Equals(object obj) => obj is QSElement && CompareTo(obj) == 0;

        /// <summary>
        /// The hash comes from Symbol alone.
        /// </summary>
        public override int GetHashCode() => Symbol.GetHashCode();

        /// <summary>
        /// The untyped overload sends QSElement arguments to the typed one and rejects any other
        /// non-null type with ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is QSElement)
            {
                return CompareTo(obj as QSElement);
            }
            if (obj != null)
            {
                throw new ArgumentException("Object is not a QSElement.", nameof(obj));
            }
            // Only reached for null. Comparer.Default ranks a non-null value above null and
            // returns 1, so nulls sort before elements.
            return Comparer.Default.Compare(this, obj);
        }

        /// <summary>
        /// Always orders by name, whatever Sort a caller might expect, because it uses the shared
        /// OtherDefault comparer.
        /// </summary>
        public int CompareTo(QSElement other)
        {
            return QSElementComparer.OtherDefault.Compare(this, other);
        }

        /// <summary>
        /// Selects the key QSElementComparer orders by. OTHER has no case of its own there and
        /// falls back to symbol order.
        /// </summary>
        public enum Sort
        {
            OTHER, SYMBOL, Z, WEIGHT, NAME
        }

        /// <summary>
        /// Holds the characteristic line energies of one element. Instances are built only inside
        /// this assembly, from the static table below.
        /// </summary>
        public class XrayEnergy
        {
            /// <summary>
            /// The nine arguments arrive in table-column order: three K values, five L values, then
            /// one M value. A NaN marks a value the table does not have.
            /// </summary>
            internal XrayEnergy(double kAlpha1, double kAlpha2, double kBeta,
                double lAlpha1, double lAlpha2, double lBeta1, double lBeta2, double lGamma1, double mAlpha1)
            {
                // Kline is given kAlpha1 and kBeta as A and B.
                K = new Kline(kAlpha1, kAlpha2, kBeta);
                L = new Lline(lAlpha1, lAlpha2, lBeta1, lBeta2, lGamma1);
                M = new Mline(mAlpha1);
            }

            /// <summary>
            /// The numbers are fixed so that an int cast to ElementLine maps 0, 1 and 2 to K, L and
            /// M.
            /// </summary>
            public enum ElementLine
            {
                K = 0, L = 1, M = 2
            }

            /// <summary>
            /// Returns the line object as ILine, so callers can read Name, DefaultValue and Values
            /// without knowing the concrete class.
            /// </summary>
            public ILine GetEnergies(ElementLine line)
            {
                switch (line)
                {
                    case ElementLine.K:
                        return K;

                    case ElementLine.L:
                        return L;

                    case ElementLine.M:
                        return M;

                    // Reached for an int cast to ElementLine outside 0..2.
                    default:
                        throw new ArgumentOutOfRangeException("line");
                }
            }

            public Kline K { get; }

            public Lline L { get; }

            public Mline M { get; }

            /// <summary>
            /// Common view of one line series. The tuples in Values hold a label, a flag and an
            /// energy.
            /// </summary>
            public interface ILine
            {
                ElementLine Type { get; }

                string Name { get; }

                double DefaultValue { get; }

                /// <summary>
                /// In each implementation the flag is true only for the entry whose value
                /// DefaultValue returns. Every other entry carries false.
                /// </summary>
                IEnumerable<Tuple<string, bool, double>> Values { get; }
            }

            /// <summary>
            /// K series with A and B, both taken from the XrayEnergy constructor.
            /// </summary>
            public class Kline : ILine
            {
                internal Kline(double a1, double a2, double b)
                {
                    A = a1;
                    B = b;
                }

                public ElementLine Type => ElementLine.K;

                public double A { get; }

                public double B { get; }

                /// <summary>
                /// For example, Fe gives 6403.84. For the lightest rows only A is set, and B is
                /// NaN.
                /// </summary>
                public double DefaultValue => A;

                /// <summary>
                /// Builds a new two-entry array on every read, so changes a caller makes to it
                /// never reach this line.
                /// </summary>
                public IEnumerable<Tuple<string, bool, double>> Values =>
                    new[]
                    {
                            Tuple.Create("α", true, A),
                            Tuple.Create("β", false, B)
                    };

                public string Name => "K";
            }

            /// <summary>
            /// L series keeping all five L values. Rows before Ca have NaN in every field, and some
            /// heavy rows have NaN in single fields.
            /// </summary>
            public class Lline : ILine
            {
                internal Lline(double a1, double a2, double b1, double b2, double g)
                {
                    A1 = a1;
                    A2 = a2;
                    B1 = b1;
                    B2 = b2;
                    G = g;
                }

                public ElementLine Type => ElementLine.L;

                public double A1 { get; }

                public double A2 { get; }

                public double B1 { get; }

                public double B2 { get; }

                public double G { get; }

                /// <summary>
                /// A1 is the flagged α1 entry, for example 705.0 for Fe and NaN for Ca's lighter
                /// neighbours such as K.
                /// </summary>
                public double DefaultValue => A1;

                /// <summary>
                /// Lists the five entries in constructor order, with only α1 flagged true. A new
                /// array is made on every read.
                /// </summary>
                public IEnumerable<Tuple<string, bool, double>> Values =>
                    new[]
                    {
                            Tuple.Create("α1", true, A1),
                            Tuple.Create("α2", false, A2),
                            Tuple.Create("β1", false, B1),
                            Tuple.Create("β2", false, B2),
                            Tuple.Create("γ", false, G)
                    };

                public string Name => "L";
            }

            /// <summary>
            /// M series with a single value, which is NaN in many rows, including all rows before
            /// La.
            /// </summary>
            public class Mline : ILine
            {
                internal Mline(double a)
                {
                    A = a;
                }

                public ElementLine Type => ElementLine.M;

                public double A { get; }

                public double DefaultValue => A;

                /// <summary>
                /// Holds one entry, flagged true, matching DefaultValue.
                /// </summary>
                public IEnumerable<Tuple<string, bool, double>> Values =>
                    new[]
                    {
                            Tuple.Create("α", true, A)
                    };

                public string Name => "M";
            }
        }

        /// <summary>
        /// Row i belongs to atomic number i; the comment on each row names its element. Columns
        /// follow the XrayEnergy constructor: Kα1, Kα2, Kβ, Lα1, Lα2, Lβ1, Lβ2, Lγ1, Mα1. NaN marks
        /// a missing value. Inserting or removing a row shifts every later element's energies.
        /// </summary>
        private static readonly IList<XrayEnergy> XrayEnergies = new List<XrayEnergy>
        {
            new XrayEnergy(double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),				// placeholder for "dummy" element
		    new XrayEnergy(13.6,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),             // H 
            new XrayEnergy(24.6,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),             // He 
            new XrayEnergy(54.3,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),             // Li 
            new XrayEnergy(108.5,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),            // Be 
            new XrayEnergy(183.3,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),            // B 
            new XrayEnergy(277.0,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),            // C 
            new XrayEnergy(392.4,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),            // N 
            new XrayEnergy(524.9,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),            // O 
            new XrayEnergy(676.8,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),            // F 
            new XrayEnergy(848.6,848.6,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                 // Ne 
            new XrayEnergy(1040.98,1040.98,1071.1,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                       // Na                                    
            new XrayEnergy(1253.6,1253.6,1302.2,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                         // Mg 
            new XrayEnergy(1486.7,1486.27,1557.45,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                       // Al 
            new XrayEnergy(1739.98,1739.38,1835.94,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                      // Si 
            new XrayEnergy(2013.7,2012.7,2139.1,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                         // P 
            new XrayEnergy(2307.84,2306.64,2464.04,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                      // S 
            new XrayEnergy(2622.39,2620.78,2815.6,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                       // Cl 
            new XrayEnergy(2957.7,2955.63,3190.5,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                        // Ar 
            new XrayEnergy(3313.8,3311.1,3589.6,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                         // K
            new XrayEnergy(3691.68,3688.09,4012.7,341.3,341.3,344.9,double.NaN,double.NaN,double.NaN),                // Ca 
            new XrayEnergy(4090.6,4086.1,4460.5,395.4,395.4,399.6,double.NaN,double.NaN,double.NaN),                  // Sc 
            new XrayEnergy(4510.84,4504.86,4931.81,452.2,452.2,458.4,double.NaN,double.NaN,double.NaN),               // Ti 
            new XrayEnergy(4952.2,4944.64,5427.29,511.3,511.3,519.2,double.NaN,double.NaN,double.NaN),                // V 
            new XrayEnergy(5414.72,5405.51,5946.71,572.8,572.8,582.8,double.NaN,double.NaN,double.NaN),               // Cr 
            new XrayEnergy(5898.75,5887.65,6490.45,637.4,637.4,648.8,double.NaN,double.NaN,double.NaN),               // Mn 
            new XrayEnergy(6403.84,6390.84,7057.98,705.0,705.0,718.5,double.NaN,double.NaN,double.NaN),                // Fe 
            new XrayEnergy(6930.32,6915.3,7649.43,776.2,776.2,791.4,double.NaN,double.NaN,double.NaN),                 // Co 
            new XrayEnergy(7478.15,7460.89,8264.66,851.5,851.5,868.8,double.NaN,double.NaN,double.NaN),                // Ni 
            new XrayEnergy(8047.78,8027.83,8905.29,929.7,929.7,949.8,double.NaN,double.NaN,double.NaN),                // Cu 
            new XrayEnergy(8638.86,8615.78,9572.0,1011.7,1011.7,1034.7,double.NaN,double.NaN,double.NaN),              // Zn 
            new XrayEnergy(9251.74,9224.82,10264.2,1097.92,1097.92,1124.8,double.NaN,double.NaN,double.NaN),           // Ga 
            new XrayEnergy(9886.42,9855.32,10982.1,1188.0,1188.0,1218.5,double.NaN,double.NaN,double.NaN),             // Ge 
            new XrayEnergy(10543.72,10507.99,11726.2,1282.0,1282.0,1317.0,double.NaN,double.NaN,double.NaN),           // As 
            new XrayEnergy(11222.4,11181.4,12495.9,1379.1,1379.1,1419.23,double.NaN,double.NaN,double.NaN),            // Se 
            new XrayEnergy(11924.2,11877.6,13291.4,1480.43,1480.43,1525.9,double.NaN,double.NaN,double.NaN),           // Br 
            new XrayEnergy(12649.0,12598.0,14112.0,1586.0,1586.0,1636.6,double.NaN,double.NaN,double.NaN),             // Kr 
            new XrayEnergy(13395.3,13335.8,14961.3,1694.13,1692.56,1752.17,double.NaN,double.NaN,double.NaN),           // Rb 
            new XrayEnergy(14165.0,14097.9,15835.7,1806.56,1804.74,1871.72,double.NaN,double.NaN,double.NaN),           // Sr 
            new XrayEnergy(14958.4,14882.9,16737.8,1922.56,1920.47,1995.84,double.NaN,double.NaN,double.NaN),           // Y 
            new XrayEnergy(15775.1,15690.9,17667.8,2042.36,2039.9,2124.4,2219.4,2302.7,double.NaN),                     // Zr 
            new XrayEnergy(16615.1,16521.0,18622.5,2165.89,2163,2257.4,2367,2461.8,double.NaN),             // Nb 
            new XrayEnergy(17479.34,17473.4,19608.3,2293.16,2289.85,2394.81,2518.3,2623.5,double.NaN),              // Mo 
            new XrayEnergy(18367.1,18250.8,20619.0,2424.0,2420.0,2538.0,2674.0,2792.0,double.NaN),                  // Tc 
            new XrayEnergy(19279.2,19150.4,21656.8,2558.55,2554.31,2683.23,2836.0,2964.5,double.NaN),               // Ru 
            new XrayEnergy(20216.1,20073.7,22723.6,2696.74,2692.05,2834.41,3001.3,3143.8,double.NaN),               // Rh 
            new XrayEnergy(21177.1,21020.1,23818.7,2838.61,2833.29,2990.22,3171.79,3328.7,double.NaN),              // Pd 
            new XrayEnergy(22161.92,21990.3,24942.4,2984.31,2978.21,3150.94,3347.81,3519.59,double.NaN),            // Ag 
            new XrayEnergy(23173.6,22984.1,26095.5,3133.73,3126.91,3316.57,3528.12,3716.86,double.NaN),             // Cd 
            new XrayEnergy(24209.7,24002.0,27275.9,3286.94,3279.29,3487.21,3713.81,3920.81,double.NaN),             // In 
            new XrayEnergy(25271.3,25044.0,28486.0,3443.98,3435.42,3662.8,3904.86,4131.12,double.NaN),              // Sn 
            new XrayEnergy(26359.1,26110.8,29725.6,3604.72,3595.32,3843.57,4100.78,4347.79,double.NaN),             // Sb 
            new XrayEnergy(27472.3,27201.7,30995.7,3769.33,3758.8,4029.58,4301.7,4570.9,double.NaN),                // Te 
            new XrayEnergy(28612.0,28317.2,32294.7,3937.65,3926.04,4220.72,4507.5,4800.9,double.NaN),               // I 
            new XrayEnergy(29779.0,29458.0,33624.0,4109.9,double.NaN,double.NaN,double.NaN,double.NaN,double.NaN),                  // Xe 
            new XrayEnergy(30972.8,30625.1,34986.9,4286.5,4272.2,4619.8,4935.9,5280.4,double.NaN),                    // Cs 
            new XrayEnergy(32193.6,31817.1,36378.2,4466.26,4450.9,4827.53,5156.5,5531.1,double.NaN),                  // Ba 
            new XrayEnergy(33441.8,33034.1,37801.0,4650.97,4634.23,5042.1,5383.5,5788.5,833.0),                     // La 
            new XrayEnergy(34719.7,34278.9,39257.3,4840.2,4823.0,5262.2,5613.4,6052.0,883.0),                        // Ce 
            new XrayEnergy(36026.3,35550.2,40748.2,5033.7,5013.5,5488.9,5850.0,6322.1,929.0),                        // Pr 
            new XrayEnergy(37361.0,36847.4,42271.3,5230.4,5207.7,5721.6,6089.4,6602.1,978.0),                        // Nd 
            new XrayEnergy(38724.7,38171.2,43826.0,5432.5,5407.8,5961.0,6339.0,6892.0,double.NaN),                      // Pm 
            new XrayEnergy(40118.1,39522.4,45413.0,5636.1,5609.0,6205.1,6586.0,7178.0,1081.0),                      // Sm 
            new XrayEnergy(41542.2,40901.9,47037.9,5845.7,5816.6,6456.4,6843.2,7480.3,1131.0),                      // Eu 
            new XrayEnergy(42996.2,42308.9,48697.0,6057.2,6025.0,6713.2,7102.8,7785.8,1185.0),                      // Gd 
            new XrayEnergy(44481.6,43744.1,50382.0,6272.8,6238.0,6978.0,7366.7,8102.0,1240.0),                      // Tb 
            new XrayEnergy(45998.4,45207.8,52119.0,6495.2,6457.7,7247.7,7635.7,8418.8,1293.0),                      // Dy 
            new XrayEnergy(47546.7,46699.7,53877.0,6719.8,6679.5,7525.3,7911.0,8747.0,1348.0),                      // Ho 
            new XrayEnergy(49127.7,48221.1,55681.0,6948.7,6905.0,7810.9,8189.0,9089.0,1406.0),                      // Er 
            new XrayEnergy(50741.6,49772.6,57517.0,7179.9,7133.1,8101.0,8468.0,9426.0,1462.0),                      // Tm 
            new XrayEnergy(52388.9,51354.0,59370.0,7415.6,7367.3,8401.8,8758.8,9780.1,1521.4),        // Yb 
            new XrayEnergy(54069.8,52965.0,61283.0,7655.5,7604.9,8709.0,9048.9,10143.4,1581.3),      // Lu 
            new XrayEnergy(55790.2,54611.4,63234.0,7899.0,7844.6,9022.7,9347.3,10515.8,1644.6),                     // Hf 
            new XrayEnergy(57532.0,56277.0,65223.0,8146.1,8087.9,9343.1,9651.8,10895.2,1710.0),                     // Ta 
            new XrayEnergy(59318.24,57981.7,67244.3,8397.6,8335.2,9672.35,9961.5,11285.9,1775.4),                     // W 
            new XrayEnergy(61140.3,59717.9,69310.0,8652.5,8586.2,10010.0,10275.2,11685.4,1842.5),                     // Re 
            new XrayEnergy(63000.5,61486.7,71413.0,8911.7,8841.0,10355.3,10598.5,12095.3,1910.2),               // Os 
            new XrayEnergy(64895.6,63286.7,73560.8,9175.1,9099.5,10708.3,10920.3,12512.6,1979.9),                     // Ir 
            new XrayEnergy(66832.0,65112.0,75748.0,9442.3,9361.8,11070.7,11250.5,12942.0,2050.5),                     // Pt 
            new XrayEnergy(68803.7,66989.5,77984.0,9713.3,9628.0,11442.3,11584.7,13381.7,2122.9),                     // Au 
            new XrayEnergy(70819.0,68895.0,80253.0,9988.8,9897.6,11822.6,11924.1,13830.1,2195.3),                     // Hg 
            new XrayEnergy(72871.5,70831.9,82576.0,10268.5,10172.8,12213.3,12271.5,14291.5, 2270.6),                  // Tl 
            new XrayEnergy(74969.4,72804.2,84936.0,10551.5,10449.5,12613.7,12622.6,14764.4,2345.5),                   // Pb 
            new XrayEnergy(77107.9,74814.8,87343.0,10838.8,10730.91,13023.5,12979.9,15247.7,2422.6),                  // Bi 
            new XrayEnergy(79290.0,76862.0,89800.0,11130.8,11015.8,13447.0,13340.4,15744.0,double.NaN),                        // Po 
            new XrayEnergy(81520.0,78950.0,92300.0,11426.8,11304.8,13876.0,double.NaN,16251.0,double.NaN),                        // At 
            new XrayEnergy(83780.0,81070.0,94870.0,11727.0,11597.9,14316.0,double.NaN,16770.0,double.NaN),       // Rn 
            new XrayEnergy(86100.0,83230.0,97470.0,12031.3,11895.0,14770.0,14450.0,17303.0,double.NaN),       // Fr 
            new XrayEnergy(88470.0,85430.0,100130.0,12339.7,12196.2,15235.8,14841.4,17849.0,double.NaN),       // Ra 
            new XrayEnergy(90884.0,87670.0,102850.0,12652.0,12500.8,15713.0,double.NaN,18408.0,double.NaN),    //Ac 
            new XrayEnergy(93350.0,89953.0,105609.0,12968.7,12809.6,16202.2,15623.7,18982.5,2996.1),  // Th 
            new XrayEnergy(95868.0,92287.0,108427.0,13290.7,13122.2,16702.0,16024.0,19568.0,3082.3),  // Pa 
            new XrayEnergy(98439.0,94665.0,111300.0,13614.7,13438.8,17220.0,16428.3,20167.1,3170.8)  // U
	    };
    }

    /// <summary>
    /// Orders QSElement instances by the Sort key given at construction. The static Compare
    /// overload lets callers pick a key per call without making a comparer.
    /// </summary>
    public class QSElementComparer : Comparer<QSElement>
    {
        public QSElementComparer(QSElement.Sort sortType)
        {
            this.sortType = sortType;
        }

        /// <summary>
        /// Forwards to the static overload with the key fixed at construction.
        /// </summary>
        public override int Compare(QSElement element1, QSElement element2)
        {
            return Compare(element1, element2, sortType);
        }

        /// <summary>
        /// Neither argument is checked for null; each case reads a property of both elements.
        /// </summary>
        public static int Compare(QSElement element1, QSElement element2, QSElement.Sort sortType)
        {
            switch (sortType)
            {
                // The bool argument makes this a case-insensitive comparison in the current
                // culture, so "iron" and "Iron" compare as 0.
                case QSElement.Sort.NAME:
                    return string.Compare(element1.Name, element2.Name, true);

                // Catches OTHER, SYMBOL and any value outside the enum, all ordered by symbol
                // ignoring case.
                case QSElement.Sort.SYMBOL:
                default:
                    return string.Compare(element1.Symbol, element2.Symbol, true);

                // Integer order, for example Fe (26) before Cu (29), giving a negative result.
                case QSElement.Sort.Z:
                    return element1.AtomicNumber.CompareTo(element2.AtomicNumber);

                // double.CompareTo places NaN before every number and treats two NaNs as equal, so
                // weights stay totally ordered.
                case QSElement.Sort.WEIGHT:
                    return element1.AtomicWeight.CompareTo(element2.AtomicWeight);
            }
        }

        /// <summary>
        /// Backing field for OtherDefault. It stays null until the getter first runs.
        /// </summary>
        private static QSElementComparer otherDefault;

        /// <summary>
        /// Name-ordered comparer used by QSElement.CompareTo, and so by Equals.
        /// </summary>
        public static QSElementComparer OtherDefault
        {
            get
            {
                // Created on first read and reused by every later call.
                if (otherDefault == null)
                {
                    otherDefault = new QSElementComparer(QSElement.Sort.NAME);
                }
                return otherDefault;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, and the only constructor always
        /// assigns this, so the SYMBOL value here is always replaced.
        /// </summary>
        protected QSElement.Sort sortType = QSElement.Sort.SYMBOL;
    }
}
