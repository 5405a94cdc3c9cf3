using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils;

using System.Diagnostics;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public class GrayScalePyramid : Pyramid<double>, IGrayScalePyramid
    {
        public delegate IGrayScalePyramid Factory(string path, System.Drawing.Size imageSize, PyramidImageCache pyramidImageCache);
               
        public GrayScalePyramid(string path, System.Drawing.Size imageSize, PyramidImageCache pyramidImageCache) 
            : base(path, imageSize, PyramidType.GrayScaleAdditive, pyramidImageCache)
        {}

        protected override void UpdateTempImage(Rendario.Applications.WelterenMineral.Utils.LockedBitmap lockedBitmap, Rendario.Applications.WelterenMineral.BasicTypes.IImageRegion region, double intensityFractionOfOne)
        {
            // NB Of note - we exclude select cases from assert - that's because when updating the output we cannot easily check the value against its valid range (since map is not completed)
            if (System.Math.Abs(intensityFractionOfOne - 1) < 1e-10)
                intensityFractionOfOne = 1;

            // The out-of-range check wraps the assert so the condition is only evaluated twice for
            // values that already failed; in-range values skip it.
            if (intensityFractionOfOne > 1 || intensityFractionOfOne < 0)
            {
                Trace.Assert(intensityFractionOfOne <= 1 && intensityFractionOfOne >= 0);
            }
            // The proportion 0..1 becomes one pixel byte for the whole region, so every pixel of
            // the region gets the same grey level.
            lockedBitmap.SetRegion(region, intensityFractionOfOne.ConvertProportionToPixelColourByte());
        }
    }
}
