/*
 * Mineral rendering parameters: the base bundle plus the collection of compositional ranges, each
 * getting its own pyramid.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class RenderMineralPyramidParams : BasicPyramidParams {
        /// <summary>
        /// One grayscale pyramid is rendered for each entry.
        /// </summary>
        public ICollection<CompositionalRange> AllMinerals { get; }

        public RenderMineralPyramidParams(
            PixelClassification[] classifiedPixelsPage, ICollection<CompositionalRange> allMinerals, Size imageSize,
            IRenderSink sink,
            CancellationToken token
        ) : base(classifiedPixelsPage, imageSize, sink, token) {
            AllMinerals = allMinerals;
        }
    }
}
