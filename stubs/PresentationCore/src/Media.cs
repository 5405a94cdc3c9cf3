// Stand-in for the WPF colour value types of PresentationCore (System.Windows.Media.Color, Colors, ColorConverter)
// that the data models (017, 022) use; Mono has no WPF. Run-time only: code is compiled against the real reference
// assembly. Colours parse from and print as "#AARRGGBB" like WPF's; named colours are those of System.Drawing.
using System.Globalization;

namespace System.Windows.Media
{
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

        public bool Equals(Color other) => A == other.A && R == other.R && G == other.G && B == other.B;

        public override bool Equals(object obj) => obj is Color other && Equals(other);

        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;

        public static bool operator ==(Color left, Color right) => left.Equals(right);

        public static bool operator !=(Color left, Color right) => !left.Equals(right);
    }

    public static class Colors
    {
        private static Color Named(string name)
        {
            var c = System.Drawing.Color.FromName(name);
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static Color Black => Named("Black");
        public static Color White => Named("White");
        public static Color Yellow => Named("Yellow");
        public static Color Orange => Named("Orange");
        public static Color Red => Named("Red");
        public static Color Green => Named("Green");
        public static Color Blue => Named("Blue");
        public static Color Gray => Named("Gray");
        public static Color Transparent => Named("Transparent");
    }

    public class ColorConverter
    {
        /// <summary>
        /// "#AARRGGBB", "#RRGGBB", "#ARGB", "#RGB" or a colour name.
        /// </summary>
        public static object ConvertFromString(string value)
        {
            // A null string throws here, whereas WPF's ColorConverter.ConvertFromString returns
            // null for null.
            if (value == null)
            {
                throw new NotSupportedException("A colour is needed.");
            }
            var text = value.Trim();
            if (!text.StartsWith("#"))
            {
                // Names are looked up among System.Drawing's known colours, which include system
                // colours such as Control that WPF's converter rejects; WPF's sc# and ContextColor
                // forms are not parsed here and end in the FormatException below.
                var named = System.Drawing.Color.FromName(text);
                if (!named.IsKnownColor)
                {
                    throw new FormatException($"Token is not valid: {value}");
                }
                return Color.FromArgb(named.A, named.R, named.G, named.B);
            }
            var hex = text.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                hex = string.Concat(System.Linq.Enumerable.Select(hex, ch => new string(ch, 2)));
            }
            if (hex.Length == 6)
            {
                hex = "FF" + hex;
            }
            if (hex.Length != 8)
            {
                throw new FormatException($"Token is not valid: {value}");
            }
            var argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }
}
