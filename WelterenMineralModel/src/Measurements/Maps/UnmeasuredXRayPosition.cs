/*
 * Describes an x-ray coordinate and the region it stands for where no measurement exists: it
 * reports particle 0, serves as its own x-ray id, is never a long-count pixel, and takes its pixel
 * count from the region.
 */
using System.Drawing;

using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements.Maps
{
    public class UnmeasuredXRayPosition : IXRayPosition, IXRayId
    {

        public UnmeasuredXRayPosition(Point xrayCoordinate, IImageRegion representedRegion)
        {
            XRayCoordinate = xrayCoordinate;
            RepresentedRegion = representedRegion;
        }

        public IImageRegion RepresentedRegion { get; private set; }
        public Point XRayCoordinate { get; private set; }
        public int ParticleId => 0;
        public IXRayId XrayId => this;

        public bool LongCountPixel => false;

        public int RepresentedRegionPixelCount => RepresentedRegion.PixelCount;

    }
}
