/*
 * Builds render sinks that share one set of pyramid factories and one image cache, with each sink
 * tied to its own images folder.
 */
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class RenderSinkFactory : IRenderSinkFactory {
        private readonly GrayScalePyramid.Factory _grayScalePyramidFactory;
        private readonly ColourPyramid.Factory _colourPyramidFactory;
        private readonly PyramidImageCache _pyramidImageCache;

        public RenderSinkFactory(
            GrayScalePyramid.Factory grayScalePyramidFactory,
            ColourPyramid.Factory colourPyramidFactory,
            PyramidImageCache pyramidImageCache) {
            _grayScalePyramidFactory = grayScalePyramidFactory;
            _colourPyramidFactory = colourPyramidFactory;
            _pyramidImageCache = pyramidImageCache;
        }

        /// <summary>
        /// Returns a new sink on every call, so pyramid paths follow the folder given here while
        /// the cache stays shared.
        /// </summary>
        public IRenderSink Create(string imagesFolder) =>
            new RenderSink(_grayScalePyramidFactory, _colourPyramidFactory, _pyramidImageCache, imagesFolder);
    }
}
