/*
 * Immutable bundle of the inputs every pyramid renderer needs: one page of classified pixels, the
 * output image size, the sink that creates pyramids and queues pixels, and the cancellation token
 * checked during rendering. Every value is fixed at construction.
 */
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class BasicPyramidParams {
        public IRenderSink RenderSink {
            get;
        }

        public PixelClassification[] ClassifiedPixelsPage {
            get;
        }

        public Size ImageSize {
            get;
        }

        public CancellationToken Token {
            get;
        }

        public BasicPyramidParams(
            PixelClassification[] classifiedPixelsPage,
            Size imageSize,
            IRenderSink renderSink,
            CancellationToken token
        ) {
            ClassifiedPixelsPage = classifiedPixelsPage;
            ImageSize = imageSize;
            RenderSink = renderSink;
            Token = token;
        }
    }
}
