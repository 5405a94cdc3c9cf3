/*
 * Draws an image region onto a LockedBitmap. It walks the region's segments and passes each
 * segment's bounds and byte mask to the bitmap's own SetRegion overload, using either a colour or
 * a palette index.
 */
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Additional methods for drawing image regions on a LockedBitmap.
    /// </summary>
    public static class LockedBitmapExtensions
    {
        public static void SetRegion(this LockedBitmap image, IImageRegion region, System.Drawing.Color colour)
        {
            foreach (var segment in region.IncludedAreas)
            {
                image.SetRegion(segment.Bounds, segment.Pixels, colour);
            }
        }

        public static void SetRegion(this LockedBitmap image, IImageRegion region, byte paletteIndex)
        {
            foreach (var segment in region.IncludedAreas)
            {
                image.SetRegion(segment.Bounds, segment.Pixels, paletteIndex);
            }
        }

    }
}
