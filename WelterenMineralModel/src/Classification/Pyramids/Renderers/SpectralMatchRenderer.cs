/*
 * Splits one page of pixels between two grayscale pyramids held open together. A pixel with a
 * positive analysis confidence goes to the spectral-match pyramid with that confidence as
 * intensity. Any other pixel, including one with no confidence, goes to the unclassified pyramid
 * at full intensity 1.0. Cancellation is checked before creation and before each pixel.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class SpectralMatchRenderer : IRenderer {
        public void RenderPyramid(BasicPyramidParams param) {
            if (param.Token.IsCancellationRequested)
                return;

            using (var defaultPyramidAndQueue =
                   param.RenderSink.CreateUnclassifiedPyramid(param.ImageSize)) {
                using (var pyramidAndQueue =
                       param.RenderSink.CreateTexturePyramid(TextureLayer.SpectralMatch, param.ImageSize)) {
                    foreach (var pixel in param.ClassifiedPixelsPage) {
                        if (param.Token.IsCancellationRequested)
                            return;

                        // A missing confidence becomes 0, so such a pixel lands in the
                        // unclassified pyramid.
                        var analysisCofidence = pixel.AnalysisConfidence.GetValueOrDefault();

                        if (analysisCofidence > 0) {
                            param.RenderSink.EnqueueResultForRendering(pixel, analysisCofidence,
                                pyramidAndQueue.Queue);
                        }
                        else {
                            // Zero, negative and missing confidences are marked at full intensity
                            // in the unclassified layer.
                            param.RenderSink.EnqueueResultForRendering(pixel, 1.0,
                                defaultPyramidAndQueue.Queue);
                        }
                    }
                }
            }
        }
    }
}
