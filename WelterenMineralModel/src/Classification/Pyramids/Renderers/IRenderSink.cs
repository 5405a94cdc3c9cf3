/*
 * Creates grayscale, colour, texture, per-mineral, merged-mineral and unclassified pyramids, each
 * paired with an update queue, and queues classified pixels for rendering. The queue's type sets
 * the pixel type: double for intensity pyramids, Color for colour ones.
 */
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids.Renderers
{
    public interface IRenderSink
    {
        /// <summary>
        /// The type argument has to match the queue's type, so double intensities go to double
        /// queues and colours to Color queues.
        /// </summary>
        void EnqueueResultForRendering<TPixelValueType>(PixelClassification pixel, TPixelValueType pixelIntensity, UpdateQueue<TPixelValueType> queue);
        PyramidAndQueue<double> CreateGrayscalePyramid(string pyramidPath, Size imageSize);
        PyramidAndQueue<Color> CreateColourPyramid(string pyramidPath, Size imageSize);
        PyramidAndQueue<double> CreateTexturePyramid(TextureLayer textureLayer, Size imageSize);
        PyramidAndQueue<double> CreateMineralPyramid(SolidSolutionCompositionalRangeId compositionalRangeId, Size imageSize);
        PyramidAndQueue<Color> CreateMergedMineralsPyramid(Size imageSize);
        PyramidAndQueue<double> CreateUnclassifiedPyramid(Size imageSize);
    }
}
