/*
 * Holds one x-ray coordinate and the rectangle of pixels it represents; the parameterless
 * constructor leaves both at their empty defaults.
 */
using System.Drawing;

namespace WelterenMineralModel.Measurements.Maps
{
    public class XRayLocationStrategyResult
    {
        public Point XRayCoordinate { get; set; }
        public Rectangle RepresentedRegion { get; set; }
        public XRayLocationStrategyResult(Point xRayCoordinate, Rectangle representedRegion)
        {
            XRayCoordinate = xRayCoordinate;
            RepresentedRegion = representedRegion;
        }

        public XRayLocationStrategyResult()
        {
        }
    }
}
