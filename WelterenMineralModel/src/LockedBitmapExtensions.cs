/*
 * Paints every included area of an image region onto a locked bitmap in one colour, passing each
 * area's bounds and pixel set to the bitmap's own SetRegion.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel
{
    public static class LockedBitmapExtensions
    {
        public static void SetRegion(this LockedBitmap image, IImageRegion region, System.Drawing.Color colour)
        {
            foreach (var area in region.IncludedAreas)
            {
                image.SetRegion(area.Bounds, area.Pixels, colour);
            }
        }
    }
}
