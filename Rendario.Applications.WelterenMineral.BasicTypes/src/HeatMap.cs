/*
 * Greyscale colour maps: HeatMapGrayscale fills the inherited ColourLookup so each intensity 0 to
 * 255 maps to the grey of that level. GeneralGrayScale then replaces those greys with levels from
 * a caller-supplied byte table of the same length.
 */
using System;
using System.Drawing;
using System.Linq;

using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class HeatMapGrayscale : HeatMapGeneral
    {
        public HeatMapGrayscale() : base(false)
        {
            Name = "None";
            IntensityLookup.ForEach(d =>
                                    {
                                        var i = (int) d;
                                        ColourLookup[i] = Color.FromArgb(i, i, i);
                                    });
        }

        public static double[] IntensityLookup { get; } = Enumerable.Range(0, 256).Select(i => (double) i).ToArray();
        public override bool IsGrayScale => true;
    }

    public class GeneralGrayScale : HeatMapGrayscale
    {
        /// <summary>
        /// The base constructor has already written the identity ramp. This constructor throws
        /// ArgumentException for a null table or a wrong-length one, then writes the grey of each
        /// byte at its index.
        /// </summary>
        public GeneralGrayScale(byte[] intensity, string name = null)
        {
            if (intensity == null || intensity.Length != ColourLookup.Length)
            {
                throw new ArgumentException(
                                            $"Intensity length wrong - must be {ColourLookup.Length} but found {(intensity == null ? "null" : intensity.Length.ToString())}");
            }

            if (name != null) Name = name;
            intensity.ForEachWithIndex((i, idx) => ColourLookup[idx] = Color.FromArgb(i, i, i));
        }
    }
}
