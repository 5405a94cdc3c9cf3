/*
 * Renders one page of pixels into a single colour pyramid, one blended colour per pixel. For each
 * pixel, the raw range ids and values in its encoded composition are resolved through the mineral
 * database into typed pairs. The database blends those pairs into a colour, and the pixel is
 * queued unless that colour counts as empty. Cancellation is checked before the pyramid is created
 * and again before every pixel.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class MergedMineralsRenderer : IRenderer {
        /// <summary>
        /// Supplies both the lookup from raw range ids and the colour blending.
        /// </summary>
        private readonly IMineralDatabase _mineralDatabase;

        public MergedMineralsRenderer(IMineralDatabase mineralDatabase) {
            _mineralDatabase = mineralDatabase;
        }

        public void RenderPyramid(BasicPyramidParams param) {
            if (param.Token.IsCancellationRequested)
                return;

            using (var pyramidAndQueue = param.RenderSink.CreateMergedMineralsPyramid(param.ImageSize)) {
                foreach (var pixel in param.ClassifiedPixelsPage) {
                    // Returning from inside the using still disposes the pyramid and queue.
                    if (param.Token.IsCancellationRequested)
                        return;

                    // get blended pixel color
                    IEnumerable<KeyValuePair<SolidSolutionCompositionalRangeId, CompositionResult>>
                        encodedCompositionPairs =
                            pixel.EncodedComposition
                                .Select(pec => {
                                    var rangeId = _mineralDatabase.FindCompositionalRangeFromRawGuid(
                                        pec.CompositionalRangeId);
                                    var compositionResult = new CompositionResult(pec.Value, pec.SpeciesPosition);

                                    return new KeyValuePair<SolidSolutionCompositionalRangeId, CompositionResult>(
                                        rangeId, compositionResult);
                                });

                    var blendedPixelColor = _mineralDatabase.GetBlendedColour(encodedCompositionPairs);

                    // OR of the three channels is zero only when R, G and B are all zero, so black
                    // pixels are dropped whatever their alpha. (0,0,1) is kept.
                    if (blendedPixelColor == Color.Transparent ||
                        (blendedPixelColor.R | blendedPixelColor.G | blendedPixelColor.B) == 0) continue;

                    param.RenderSink.EnqueueResultForRendering(pixel, blendedPixelColor,
                        pyramidAndQueue.Queue);
                }
            }
        }
    }
}
