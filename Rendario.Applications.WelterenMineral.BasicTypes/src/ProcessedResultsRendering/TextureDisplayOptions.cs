/*
 * Holds the settings for drawing one texture layer: the layer, its heat map, stretching, porosity
 * and organics flags, and a thresholded histogram, all filled in by the single constructor.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering
{
    using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults;

    /// <summary>
    /// Layer, heat map and histogram can change after construction; stretching and the porosity and
    /// organics flags cannot.
    /// </summary>
    public class TextureDisplayOptions
    {
        public TextureLayer TextureLayer { get; set; }

        public IHeatMap TextureLayerHeatMap { get; set; }

        public ImageStretching TextureLayerStretching { get; private set; }

        public bool ShowPorosity { get; private set; }

        public bool ShowOrganics { get; private set; }

        public ThresholdedHistogram TextureLayerHistogram { get; set; }

        /// <summary>
        /// Stores every argument exactly as passed, with no checks, so a null heat map, stretching
        /// or histogram stays null and callers must handle it.
        /// </summary>
        public TextureDisplayOptions(
            TextureLayer textureLayer,
            IHeatMap textureLayerHeatMap,
            ImageStretching textureLayerStretching,
            bool showPorosity,
            bool showOrganics,
            ThresholdedHistogram textureLayerHistogram)
        {
            this.TextureLayer = textureLayer;
            this.TextureLayerHeatMap = textureLayerHeatMap;
            this.TextureLayerStretching = textureLayerStretching;
            this.ShowPorosity = showPorosity;
            this.ShowOrganics = showOrganics;
            this.TextureLayerHistogram = textureLayerHistogram;
        }
    }
}
