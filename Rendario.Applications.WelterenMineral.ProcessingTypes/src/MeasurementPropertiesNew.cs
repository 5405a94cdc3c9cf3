
/*
 * Carries a measurement's scale and extent: microns per pixel, image size in pixels, and bounds in
 * microns.
 */
using System.Drawing;
using System.Windows;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public class MeasurementPropertiesNew
    {
        public double MicronsPerPixel { get; set; }

        public System.Drawing.Size ImageSizePixels { get; set; }

        public Rect MeasurementBoundsMicrons { get; set; }
    }
}
