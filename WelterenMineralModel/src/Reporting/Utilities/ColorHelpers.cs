using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Utils.Types
{
    public static class ColorHelpers
    {
        /// <summary>
        /// The mean colour taken in HSV: hue as the mean direction on the colour wheel, saturation
        /// and value as plain means. No colours give Color.Empty.
        /// </summary>
        public static Color GetAverageColorHSV(this IEnumerable<Color> colours)
        {
            var hsv = colours.Select(c =>
            {
                c.Colour2Hsv(out var h, out var s, out var v);
                return new { h, s, v };
            }).ToList();
            if (!hsv.Any())
            {
                return Color.Empty;
            }
            // Hues run from 0 to 1 around the wheel.
            var x = hsv.Average(c => Math.Cos(c.h * 2 * Math.PI));
            var y = hsv.Average(c => Math.Sin(c.h * 2 * Math.PI));
            var hue = (Math.Atan2(y, x) / (2 * Math.PI) + 1.0) % 1.0;
            return ColorExtensions.Hsv2Colour(hue, hsv.Average(c => c.s), hsv.Average(c => c.v));
        }
    }
}
