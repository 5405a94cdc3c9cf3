/*
 * Renders one page of pixels into the count-rate texture pyramid, scaling each pixel's count rate
 * against the min and max, queueing the pixels whose scaled value is positive, and recording each
 * one in the histogram. Cancellation is checked before the pyramid is created and again before
 * every pixel.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class CountRateRenderer : ICountRateRenderer {
        public void RenderCountRatePyramid(RenderCountRateParams param) {
            if (param.Token.IsCancellationRequested)
                return;

            // Avoids division by zero. With min = max = 5, max becomes 6, and a pixel at 5 scales
            // to 0 and is skipped. The change is written into the shared parameter object.
            if (param.CountRateMin == param.CountRateMax)
                param.CountRateMax++;

            using (var pyramidAndQueue =
                   param.RenderSink.CreateTexturePyramid(TextureLayer.CountRate, param.ImageSize)) {
                foreach (var pixel in param.ClassifiedPixelsPage) {
                    if (param.Token.IsCancellationRequested)
                        return;

                    // E.g. rate 7.5 with min 5 and max 10 gives 0.5.
                    var normalizedCountRate = (pixel.CountRate - param.CountRateMin) /
                                              (param.CountRateMax - param.CountRateMin);

                    // The negated comparison also drops NaN, besides zero and negative values.
                    if (!(normalizedCountRate > 0)) continue;

                    param.RenderSink.EnqueueResultForRendering(pixel, normalizedCountRate,
                        pyramidAndQueue.Queue);

                    // Histogram values run from 0 to 255 for rates within range, so 0.5 is
                    // recorded as 127.5.
                    param.CountRateHistogram.AddOne((float)normalizedCountRate * 255);
                }
            }
        }
    }
}
