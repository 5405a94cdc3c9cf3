/*
 * Describes one image layer to draw: the colour to paint it, the pyramid info it comes from, and
 * whether it marks porosity, which defaults to false.
 */
using System.Drawing;

using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel
{
    public class LayerToShow
    {
        public readonly Color Colour;
        public readonly IPyramidInfo PyramidInfo;
        public readonly bool IsPorosity;

		public LayerToShow(Color colour, IPyramidInfo pyramidInfo, bool isPorosity = false)
        {
            Colour = colour;
            PyramidInfo = pyramidInfo;
			IsPorosity = isPorosity;
        }
	}
}
