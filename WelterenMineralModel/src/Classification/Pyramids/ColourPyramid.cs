/*
 * Stores Color values as the merged colour pyramid type. Each update paints the region of the
 * temporary tile image with one colour through SetRegion. The Factory delegate has the
 * constructor's parameters, so a container can build one from a path, an image size and a shared
 * image cache.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using System.Drawing;

namespace WelterenMineralModel.Classification.Pyramids
{
    public class ColourPyramid : Pyramid<Color>, IColourPyramid
    {
        public ColourPyramid(string path, Size imageSize, PyramidImageCache pyramidImageCache) : base(
            path, 
            imageSize, 
            PyramidType.MergedColour, 
            pyramidImageCache
            )
        {
        }

        protected override void UpdateTempImage(LockedBitmap lockedBitmap, IImageRegion region, Color colour)
        {
            lockedBitmap.SetRegion(region, colour);
        }

        public delegate IColourPyramid Factory(string path, Size imageSize, PyramidImageCache pyramidImageCache);
    }
}
