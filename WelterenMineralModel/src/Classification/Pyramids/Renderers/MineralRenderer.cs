/*
 * Renders one grayscale pyramid per mineral from a page of classified pixels, running one loop
 * iteration per mineral through a threaded parallel for loop. Each iteration opens that mineral's
 * pyramid, scans every pixel for a composition entry with the mineral's id, and queues that
 * entry's value as the intensity. Every iteration shares the same parameter object and render
 * sink.
 */
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class MineralRenderer : IMineralRenderer {
        public void RenderMineralPyramids(RenderMineralPyramidParams param) {
            if (param.Token.IsCancellationRequested)
                return;

            ParallelForLoopExtensions.RunForLoopInParallelUsingThreads(param.AllMinerals.Count, i => {
                // ElementAt picks the i-th mineral in the collection's enumeration order, which
                // pairs each loop index with one mineral.
                var targetMineral = param.AllMinerals.ElementAt(i);
                using (var pyramidAndQueue =
                       param.RenderSink.CreateMineralPyramid(targetMineral.GetTypeSafeId, param.ImageSize)) {
                    foreach (var pixel in param.ClassifiedPixelsPage) {
                        // This return ends only the current mineral's iteration. Every other
                        // iteration stops at its own next check.
                        if (param.Token.IsCancellationRequested)
                            return;

                        // If a pixel carries several entries for this mineral, only the first is
                        // used.
                        var encodedMineral = pixel.EncodedComposition.FirstOrDefault(o =>
                            o.CompositionalRangeId == targetMineral.Id);
                        // Pixels with no entry for this mineral are left out of its pyramid.
                        if (encodedMineral == null) continue;

                        var normalizedContribution = encodedMineral.Value;
                        param.RenderSink.EnqueueResultForRendering(pixel, normalizedContribution,
                            pyramidAndQueue.Queue);
                    }
                }
            },
                "Mineral Pyramid Rendering Thread ", 0);
        }
    }
}
