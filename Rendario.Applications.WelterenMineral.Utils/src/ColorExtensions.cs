/*
 * Converts colours between System.Drawing and WPF types, hex strings and RGB, HSV and HSB forms,
 * and builds derived colours such as contrasting, lighter, darker, inverted and averaged ones. HSV
 * here uses a hue from 0 to 1 (a fraction of the circle) through Colour2Hsv and Hsv2Colour, while
 * the HSB paths use System.Drawing's hue in degrees and ColorFromAhsb. Helpers for byte clamping
 * are shared by the delta and proportion conversions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Media;
using Color = System.Drawing.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Alpha is dropped, so a half-transparent colour and its opaque version give the same
        /// string.
        /// </summary>
        public static string ToHexString(this System.Windows.Media.Color colour)
        {

            return string.Format("#{0:X2}{1:X2}{2:X2}",
                colour.R,
                colour.G,
                colour.B);

        }
        public static string ToHexString(this System.Drawing.Color colour)
        {

            return string.Format("#{0:X2}{1:X2}{2:X2}",
                colour.R,
                colour.G,
                colour.B);

        }

        /// <summary>
        /// Any string ColorConverter accepts is parsed, but only RGB is kept, so the result is
        /// always opaque.
        /// </summary>
        public static System.Drawing.Color FromHexString(this string hex)
        {
            var col = (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex);
            return System.Drawing.Color.FromArgb(col.R, col.G, col.B);
        }

        /// <summary>
        /// Sets all 256 entries to equal R, G and B values, so index n shows grey level n; the
        /// palette needs at least 256 entries.
        /// </summary>
        public static void CreateGrayscalePalette(ref ColorPalette palette)
        {
            for (int i = 0; i < 256; i++)
            {
                var val = (byte)i;
                palette.Entries[i] = Color.FromArgb(val, val, val);
            }
        }

        /// <summary>
        /// Use the human eye response to the three colours to calculate the foreground colour to embed 
        /// text with given background to get max contrast
        /// </summary>
        /// <param name="backgroundColour"></param>
        /// <returns></returns>
        public static Color GetForegroundColour(this Color backgroundColour)
        {
            // Dark backgrounds get white text and light ones black; pure red has a luminance of
            // 0.299, so it gets white.
            return backgroundColour.GetLuminance() < 0.5 ? Color.White : Color.Black;
        }

        /// <summary>
        /// Unlike the hex conversions, both WPF and WinForms conversions keep alpha.
        /// </summary>
        public static Color ToWinformsColor(this System.Windows.Media.Color color)
        {
            return Color.FromArgb(color.A,color.R, color.G, color.B);
        }

        public static System.Windows.Media.Color FromWinformsColour(this System.Drawing.Color c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        /// <summary>
        /// Get Luminance from 0 (no light) to 1 (max light)
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static double GetLuminance(this System.Drawing.Color c)
        {
            return GetLuminance(c.R, c.G, c.B);
        }

        public static double GetLuminance(byte r, byte g, byte b)
        {            
            // Uses the 0.299, 0.587 and 0.114 luma weights, which sum to 1, so white gives 1.0 and
            // green counts for most of the result.
            return 0.299 * r / 255.0 + 0.587*g / 255.0 + 0.114 * b / 255.0;
        }

        /// <summary>
        /// Calculate the change in rgb from reference to other colour
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="other"></param>
        /// <returns></returns>
        public static Tuple<double, double, double> Delta(this Color reference, Color other)
        {
            // Casting to int before subtracting lets the result go negative; R 200 to 50 gives
            // -150.
            var R = (int) other.R - reference.R;
            var G = (int) other.G - reference.G;
            var B = (int) other.B - reference.B;
            return new Tuple<double, double, double>(R, G, B);
        }

        /// <summary>
        /// Get the hue, saturation and brightness of the colour
        /// </summary>
        /// <param name="reference"></param>
        /// <returns></returns>
        public static Tuple<float, float, float> Hsb(this Color reference)
        {
            // The hue is in degrees from 0 to 360, and saturation and brightness run from 0 to 1.
            return new Tuple<float, float, float>(reference.GetHue(),
                reference.GetSaturation(), reference.GetBrightness());
        }

        /// <summary>
        /// Add an amount to the colour - if one of the bytes would be come smaller than 0 or
        /// greater than 255 it is clamped
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="rgbDelta"></param>
        /// <param name="fractionAlongDelta"></param>
        /// <returns></returns>
        public static Color AddDeltaToColour(this Color reference, Tuple<double, double, double> rgbDelta,

            double fractionAlongDelta)
        {
            // Each channel moves by the fraction of its delta, for example R 100 plus half of 50
            // gives 125, and the result is always opaque.
            var red = ClampAsPixelColourByte(reference.R + rgbDelta.Item1 * fractionAlongDelta);
            var green = ClampAsPixelColourByte(reference.G + rgbDelta.Item2 * fractionAlongDelta);
            var blue = ClampAsPixelColourByte(reference.B + rgbDelta.Item3 * fractionAlongDelta);
            return Color.FromArgb(red,green,blue);
        }

        public static byte ClampAsPixelColourByte(this double d)
        {
            // Math.Round rounds halves to the even neighbour, so 2.5 becomes 2 before the value is
            // limited to 0 to 255.
            return (byte) MathEx.Clamp(Math.Round(d), 0d, 255d);
        }

        public static byte ConvertProportionToPixelColourByte(this double d)
        {
            // A proportion of 0.5 gives 127.5, which rounds to 128.
            return ClampAsPixelColourByte(d*255);
        }

        /// <summary>
        /// Builds a colour from hue in degrees, saturation and brightness in the System.Drawing
        /// sense, the reverse of GetHue, GetSaturation and GetBrightness; out-of-range arguments
        /// throw.
        /// </summary>
        public static Color ColorFromAhsb(float h, float s, float b, int a = 255)
        {
            if (0 > a || 255 < a)
            {
                throw new ArgumentOutOfRangeException("a");
            }
            if (0f > h || 360f < h)
            {
                throw new ArgumentOutOfRangeException("h");
            }
            if (0f > s || 1f < s)
            {
                throw new ArgumentOutOfRangeException("s");
            }
            if (0f > b || 1f < b)
            {
                throw new ArgumentOutOfRangeException("b");
            }

            // Zero saturation is a grey whose level is just the brightness.
            if (0f == s)
            {
                return Color.FromArgb(a,
                    Convert.ToInt32(b * 255),
                    Convert.ToInt32(b * 255),
                    Convert.ToInt32(b * 255));
            }
            float fMax, fMid, fMin;
            int iSextant, iMax, iMid, iMin;
            // fMax and fMin are the brightest and darkest channels; with b 0.5 and s 1 they come
            // out as 1 and 0.
            if (0.5 < b)
            {
                fMax = b - (b * s) + s;
                fMin = b + (b * s) - s;
            }
            else
            {
                fMax = b + (b * s);
                fMin = b - (b * s);
            }
            // Each sextant spans 60 degrees, so h 120 is sextant 2, and h 360 is sextant 6, which
            // reaches the default case and comes out red like h 0.
            iSextant = (int)Math.Floor(h / 60f);
            if (300f <= h)
            {
                h -= 360f;
            }
            h /= 60f;
            // Shifts h into a position inside its sextant pair; for h 120 the value 2 drops back
            // to 0, so fMid equals fMin and green comes out as (0, 255, 0).
            h -= 2f * (float)Math.Floor((iSextant + 1f) % 6f / 2f);
            // Even sextants ramp the middle channel up and odd ones ramp it down; h 300 gives h -1
            // and fMid equal to fMax, which yields magenta in case 5.
            if (0 == iSextant % 2)
            {
                fMid = h * (fMax - fMin) + fMin;
            }
            else
            {
                fMid = fMin - h * (fMax - fMin);
            }
            iMax = Convert.ToInt32(fMax * 255);
            iMid = Convert.ToInt32(fMid * 255);
            iMin = Convert.ToInt32(fMin * 255);

            switch (iSextant)
            {
                case 1:
                    return Color.FromArgb(a, iMid, iMax, iMin);
                case 2:
                    return Color.FromArgb(a, iMin, iMax, iMid);
                case 3:
                    return Color.FromArgb(a, iMin, iMid, iMax);
                case 4:
                    return Color.FromArgb(a, iMid, iMin, iMax);
                case 5:
                    return Color.FromArgb(a, iMax, iMin, iMid);
                default:
                    return Color.FromArgb(a, iMax, iMid, iMin);
            }
        }



        /// <summary>
        /// Returns the lighter colour first and the darker second, keeping hue and saturation; the
        /// offset is in byte units from 0 to 255.
        /// </summary>
        public static Color[] GetLighterAndDarkerColour(this Color backgroundColour, double offset = 16)
        {
            if (offset < 0 || offset > 255)
            {
                throw new ArgumentException($"An offset of {offset} must actually be between 0 and 255",nameof(offset));
            }
            double h, s, v;
            Colour2Hsv(backgroundColour, out h, out s, out v);

            var offset01 = offset / 255;
            var lighterBrightness = v + offset01;
            var darkerBrightness = v - offset01;
            // Overflow on one side is moved to the other so the two stay about twice the offset
            // apart; v 0.98 and offset 16 give 1.0 and about 0.875.
            if (lighterBrightness > 1)
            {
                darkerBrightness -= (lighterBrightness - 1);
                lighterBrightness = 1;
            }
            else if (darkerBrightness < 0)
            {
                lighterBrightness += 0 - darkerBrightness;
                darkerBrightness = 0;
            }
            return new[] { Hsv2Colour(h, s, lighterBrightness), Hsv2Colour(h, s, darkerBrightness) };
        }


        /// <summary>
        /// Hue comes out from 0 to 1 rather than in degrees; pure green gives 2, then 120 degrees,
        /// then about 0.333.
        /// </summary>
        public static void Colour2Hsv(this Color c, out double h, out double s, out double v)
        {

            double r = c.R / 255.0;
            double g = c.G / 255.0;
            double b = c.B / 255.0;

            double min = Math.Min(r, Math.Min(g, b));
            var max = Math.Max(r, Math.Max(g, b));
            v = (double)max;

            //if we're colourless then H is undefined 
            double delta = max - min;
            // Black has no saturation or hue, so both are set to 0 and the method returns before
            // dividing by max.
            if (max != 0)
                s = (double)delta / max;
            else
            {
                s = 0;
                h = 0;
                return;
            }
            // Greys have a zero channel spread, so hue is set to 0 to avoid dividing by zero.
            if (0 == delta)
            {
                h = 0;
                return;
            }

            if (r == max)
                h = (double)(g - b) / delta;
            else if (g == max)
                h = 2 + (double)(b - r) / delta;
            else
                h = 4 + (double)(r - g) / delta;
            h = h * 60;
            if (h < 0)
                h = h + 360;

            h = h / 360.0;
        }

        /// <summary>
        /// Expects hue as a 0 to 1 fraction, the form Colour2Hsv returns, with saturation and value
        /// also from 0 to 1.
        /// </summary>
        public static Color Hsv2Colour(double h, double s, double v, byte a = 255)
        {
            int i;
            double p, q, t;
            double r, g, b;

            if (s == 0)
            {
                var byteV = (byte)Math.Round(v * 255.0);
                return Color.FromArgb(a, byteV, byteV, byteV);
            }

            //h is at start between 0 and 1 - dotnet assumes degrees (0 to 360)


            h *= 360;
            h /= 60; //normalise to get between 0 and 5
            // i is the sextant and f the position inside it; p, q and t are the lowest, falling
            // and rising channel levels.
            i = (int)Math.Floor(h);
            double f = h - i;
            p = (double)(v * (1 - s));
            q = (double)(v * (1 - s * f));
            t = (double)(v * (1 - s * (1 - f)));
            switch (i)
            {
                case 0:
                    r = v;
                    g = t;
                    b = p;
                    break;
                case 1:
                    r = q;
                    g = v;
                    b = p;
                    break;
                case 2:
                    r = p;
                    g = v;
                    b = t;
                    break;
                case 3:
                    r = p;
                    g = q;
                    b = v;
                    break;
                case 4:
                    r = t;
                    g = p;
                    b = v;
                    break;
                // Sextant 5 falls to this default branch.
                default:                    
                    r = v;
                    g = p;
                    b = q;
                    break;
            }
            r = Math.Round(r * 255);
            g = Math.Round(g * 255);
            b = Math.Round(b * 255);
            Debug.Assert(r <= 255 && g <= 255 && b <= 255, "Something went wrong - negative RGB value...");

            return Color.FromArgb(a, (byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Reverse the colour, but stay gray scale rather than hue shifting
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static Color ReverseGrayScaleNotColour(this Color c)
        {
            // Inverting RGB turns a hue into its opposite, and adding half a turn below brings the
            // original hue back; greys such as 200 become 55, and pure red stays red.
            var r = (byte)(255 - c.R);
            var g = (byte)(255 - c.G);
            var b = (byte)(255 - c.B);
            double h, s, v;
            Colour2Hsv(Color.FromArgb(c.A, r, g, b), out h, out s, out v);
            h += 0.5; //move hue by 180 degree up to max
            if (h >= 1)
                h--;
            return Hsv2Colour(h, s, v, c.A);
        }

        /// <summary>
        /// Average this list of colours in HSV colour space
        /// </summary>
        /// <param name="colours"></param>
        /// <returns></returns>
        public static Color GetAverageColourHSV(this IEnumerable<Color> colours)
        {
            // Hue is averaged as a plain number; an empty sequence gives black, because the sums
            // stay 0 and the count becomes 1.
            double sumH = 0, sumS = 0, sumV = 0;
            int count = 0;
            foreach (var c in colours)
            {
                double h, s, v;
                Colour2Hsv(c, out h, out s, out v);
                sumH += h;
                sumS += s;
                sumV += v;
                count++;
            }
            if (count == 0) //note that if colours was empty sumH=0, sumS=0, and sumV=0 this is our sensible default
                count = 1;

            sumH /= count;
            sumS /= count;
            sumV /= count;
            return Hsv2Colour(sumH, sumS, sumV); //Alpha will be forgotten
        }

        /// <summary>
        /// Average this list of colours in RGB colour space - note the alpha component is ignored
        /// </summary>
        /// <param name="colours"></param>
        /// <returns></returns>
        public static Color GetAverageColourRGB(this IEnumerable<Color> colours)
        {
            // Channels are truncated by the int cast, so values 1 and 2 average to 1; the result
            // is opaque.
            double sumR = 0, sumG = 0, sumB = 0;
            int count = 0;
            foreach (var c in colours)
            {
                sumR += c.R;
                sumG += c.G;
                sumB += c.B;
                count++;
            }
            if (count == 0) //note that if colours was empty sumH=0, sumS=0, and sumV=0 and count is zero this is our sensible default
                count = 1;

            sumR /= count;
            sumG /= count;
            sumB /= count;
            return Color.FromArgb((int)sumR, (int)sumG, (int)sumB);
        }

        /// <summary>
        /// Average this list of colours in HSB colour space
        /// </summary>
        /// <param name="colours"></param>
        /// <returns></returns>
        public static Color GetAverageColourHSB(this IEnumerable<Color> colours)
        {
            // Averages in System.Drawing HSB terms, with hue in degrees, and rebuilds the colour
            // through ColorFromAhsb; an empty input gives black.
            double sumH = 0, sumS = 0, sumB = 0;
            int count = 0;
            foreach (var c in colours)
            {
                sumH += c.GetHue();
                sumS += c.GetSaturation();
                sumB += c.GetBrightness();
                count++;
            }
            if (count == 0) //note that if colours was empty sumH=0, sumS=0, and sumV=0 this is our sensible default
                count = 1;

            sumH /= count;
            sumS /= count;
            sumB /= count;
            return ColorFromAhsb((float)sumH, (float)sumS, (float)sumB);
        }
    }
}
