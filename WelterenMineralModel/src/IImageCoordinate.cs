/*
 * Exposes a settable pixel coordinate for an object placed in an image.
 */
using System.Drawing;

namespace WelterenMineralModel
{
    public interface IImageCoordinate
    {
        Point ImageCoordinate { get; set; }
    }
}
