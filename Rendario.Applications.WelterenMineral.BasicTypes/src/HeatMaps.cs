using System;
using System.Drawing;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Dark blue through blue, cyan, yellow and red to dark red (the "jet" colour scale).
    /// </summary>
    public class HeatMapMatlabJet : HeatMapGeneral
    {
        public HeatMapMatlabJet() : base(false)
        {
            Name = "Jet";
            for (var i = 0; i < ColourLookup.Length; i++)
            {
                // Each channel is a trapezoid over 0..1: blue peaks first, green in the middle, red last.
                var x = i / 255.0;
                ColourLookup[i] = Color.FromArgb(Channel(x - 0.25), Channel(x), Channel(x + 0.25));
            }
        }

        private static int Channel(double x)
        {
            var value = 1.5 - Math.Abs(4.0 * x - 2.0);
            return (int)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, value)));
        }
    }

    /// <summary>
    /// Black through blue, green and yellow to white: each step changes one channel, so neighbouring intensities stay apart.
    /// </summary>
    public class HeatMapHighContrast : HeatMapGeneral
    {
        private static readonly Color[] Stops = { Color.Black, Color.Blue, Color.Lime, Color.Yellow, Color.White };

        public HeatMapHighContrast() : base(false)
        {
            Name = "High contrast";
            for (var i = 0; i < ColourLookup.Length; i++)
            {
                var position = i / 255.0 * (Stops.Length - 1);
                var stop = Math.Min((int)position, Stops.Length - 2);
                ColourLookup[i] = Blend(Stops[stop], Stops[stop + 1], position - stop);
            }
        }

        internal static Color Blend(Color from, Color to, double fraction)
        {
            return Color.FromArgb(
                (int)Math.Round(from.R + (to.R - from.R) * fraction),
                (int)Math.Round(from.G + (to.G - from.G) * fraction),
                (int)Math.Round(from.B + (to.B - from.B) * fraction));
        }
    }

    /// <summary>
    /// Green at the lowest intensity to red at the highest.
    /// </summary>
    public class HeatMapGreenRed : HeatMapGeneral
    {
        public HeatMapGreenRed() : base(false)
        {
            Name = "Green red";
            for (var i = 0; i < ColourLookup.Length; i++)
            {
                ColourLookup[i] = HeatMapHighContrast.Blend(Color.Lime, Color.Red, i / 255.0);
            }
        }
    }
}
