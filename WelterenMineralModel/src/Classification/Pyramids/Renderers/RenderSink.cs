/*
 * Creates output pyramids and feeds classified pixels into them. Each pyramid path is taken from
 * PyramidDataPaths, built once from the images folder. Texture, mineral and unclassified layers
 * become grayscale pyramids with double intensities, and merged minerals become a colour pyramid.
 * Each pyramid comes wrapped in a PyramidAndQueue. EnqueueResultForRendering turns a pixel into an
 * image region of one masked segment and adds it with its value to the queue passed in. Every
 * pyramid created here shares the one image cache passed to the constructor.
 */
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids.Renderers {
    public class RenderSink : IRenderSink {
        private readonly GrayScalePyramid.Factory _grayScalePyramidFactory;
        private readonly ColourPyramid.Factory _colourPyramidFactory;
        private readonly PyramidImageCache _pyramidImageCache;

        /// <summary>
        /// Resolves every pyramid path handed out by the Create methods below.
        /// </summary>
        private PyramidDataPaths _pyramidDataPaths;

        public RenderSink(
            GrayScalePyramid.Factory grayScalePyramidFactory,
            ColourPyramid.Factory colourPyramidFactory,
            PyramidImageCache pyramidImageCache,
            string imagesFolder) {
            _grayScalePyramidFactory = grayScalePyramidFactory;
            _colourPyramidFactory = colourPyramidFactory;
            _pyramidImageCache = pyramidImageCache;

            _pyramidDataPaths = new PyramidDataPaths(imagesFolder);
        }

        /// <summary>
        /// The value type follows the queue: double for grayscale pyramids, Color for the merged
        /// colour pyramid.
        /// </summary>
        public void EnqueueResultForRendering<TPixelValueType>(
            PixelClassification pixel,
            TPixelValueType pixelIntensity,
            UpdateQueue<TPixelValueType> queue) {
            // The pixel's global region bounds the segment, and its mask picks out which positions
            // within that region are covered.
            var regionSegment = new RegionSegment(
                pixel.GlobalRepresentedRegion,
                pixel.Mask);

            IImageRegion pixelImageRegion = new ImageRegion(
                pixel.GlobalRepresentedRegion,
                new[] {
                    regionSegment
                });

            queue.Add(pixelImageRegion, pixelIntensity);
        }

        public PyramidAndQueue<double> CreateGrayscalePyramid(string pyramidPath, Size imageSize) {
            return new PyramidAndQueue<double>(_grayScalePyramidFactory(pyramidPath, imageSize, _pyramidImageCache));
        }

        public PyramidAndQueue<Color> CreateColourPyramid(string pyramidPath, Size imageSize) {
            return new PyramidAndQueue<Color>(_colourPyramidFactory(pyramidPath, imageSize, _pyramidImageCache));
        }

        /// <summary>
        /// Texture layers are stored as grayscale pyramids at a path chosen by layer.
        /// </summary>
        public PyramidAndQueue<double> CreateTexturePyramid(TextureLayer textureLayer, Size imageSize) {
            var pyramidPath = _pyramidDataPaths.PathToTextureLayerPyramid(textureLayer);
            return CreateGrayscalePyramid(pyramidPath, imageSize);
        }


        public PyramidAndQueue<double> CreateMineralPyramid(SolidSolutionCompositionalRangeId compositionalRangeId,
            Size imageSize) {
            // Each mineral's pyramid path is keyed by the unique string of its range id.
            var pyramidPath = _pyramidDataPaths.PathToMineralPyramid(compositionalRangeId.AsUniqueString());
            return CreateGrayscalePyramid(pyramidPath, imageSize);
        }

        public PyramidAndQueue<Color> CreateMergedMineralsPyramid(Size imageSize) {
            return CreateColourPyramid(_pyramidDataPaths.PathToMergedCompositionalRangePyramid, imageSize);
        }

        public PyramidAndQueue<double> CreateUnclassifiedPyramid(Size imageSize) {
            return CreateGrayscalePyramid(_pyramidDataPaths.PathToUnclassifiedLayerPyramid(), imageSize);
        }
    }
}
