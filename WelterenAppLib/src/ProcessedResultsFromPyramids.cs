/*
 * Serves processed mineralogy results from composition data stored as pyramids. Measurement size,
 * BSE and custom texture values, rendering, tile export and low-resolution caching are all
 * forwarded to the ProcessedResultsCompositionPyramids held by the base class. Analysis confidence
 * instead comes from spatial X-ray data created for each query. An optional BSE reporting object
 * supplies the BSE histogram and backs TryGetBseReporting. The pyramid data's DetailUpdated event
 * is relayed as this object's own detail update: it is subscribed in the constructor and
 * unsubscribed on disposal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using WelterenAppLib.Classification;
using WelterenMineralModel;
using WelterenMineralModel.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;

namespace WelterenAppLib
{
    public class ProcessedResultsFromPyramids : ProcessedResults
    {
        /// <summary>
        /// May be null; GetHistogram and TryGetBseReporting both treat null as no BSE reporting
        /// available.
        /// </summary>
        private readonly IBseReporting _porosityReporting;

        public ProcessedResultsFromPyramids(IMeasurementDataSource dataSource,
                                            IMineralDatabase mineralDatabase,
                                            IElementDatabase elementDatabase,
                                            SpatialXRayDataFactory xrayDataFactory,
                                            string processedFolder,
                                            ProcessedResultsCompositionPyramids pyramidData,
                                            Tuple<RecipeId, string> classifiedRecipe,
                                            IBseReporting porosityReporting)
            : base(dataSource, mineralDatabase, elementDatabase, xrayDataFactory, processedFolder, pyramidData, classifiedRecipe)
        {
            _porosityReporting = porosityReporting;
            PyramidData.DetailUpdated += PyramidDataOnDetailUpdated;
        }

        /// <summary>
        /// Reinterprets the base class's composition layers; the cast throws InvalidCastException
        /// if that field holds any other type.
        /// </summary>
        ProcessedResultsCompositionPyramids PyramidData => (ProcessedResultsCompositionPyramids)_processedResultsCompositionLayers;

        public override Size MineralogySize => PyramidData.MeasurementSize;

        public override float GetBse(Point coordinate)
        {
            return PyramidData.GetTexturalValueAtPoint(TextureLayer.Bse, coordinate);
        }

        /// <summary>
        /// Maps a stored byte onto 0..maximumValue, with 0 reserved for no data, which becomes NaN.
        /// For example, byte 51 with maximum 10 gives 51/255*10 = 2.0, and byte 255 gives the
        /// maximum itself.
        /// </summary>
        private static float TexturalValueToFloat(byte texturalValue, double maximumValue)
        {
            return texturalValue == 0
                        ? float.NaN
                        : (float)(texturalValue / 255f * maximumValue);
        }

        /// <summary>
        /// Drops the layers listed in TextureLayer.NonMineralLayers, then scales each remaining
        /// byte by the mineral database's maximum for that layer, looked up by the layer's Name.
        /// </summary>
        public override Dictionary<TextureLayer, float> CustomPropertyValues(Point coordinate)
        {
            return PyramidData.GetTexturalValuesAtPoint(coordinate)
                              .Where(kvp => !TextureLayer.NonMineralLayers.Contains(kvp.Key))
                              .ToDictionary(kvp => kvp.Key, kvp => TexturalValueToFloat(kvp.Value, _mineralDatabase.MaxCustomPropertyValues[kvp.Key.Name]));
        }

        public override IEnumerable<TextureLayer> AvailableTextureLayers()
        {
            return PyramidData.TextureLayersAvailable();
        }

        /// <summary>
        /// Creates and disposes an owned spatial X-ray data instance on every call; a null
        /// classification result gives NaN.
        /// </summary>
        public override float GetAnalysisConfidence(Point coordinate)
        {
            using (Owned<ISpatialXRayData> xrayData = XRayDataFactory())
            {
                PixelClassification result = xrayData.Value.GetClassificationResultAtPoint(coordinate);
                return (float)(result?.AnalysisConfidence ?? double.NaN);
            }
        }

        /// <summary>
        /// Only the BSE layer has a histogram, and only when BSE reporting was supplied; every
        /// other case returns null.
        /// </summary>
        public override Histogram GetHistogram(TextureLayer layer)
        {
            if (layer == TextureLayer.Bse && _porosityReporting != null)
                return _porosityReporting.Histogram;
            return null;
        }

        private void PyramidDataOnDetailUpdated(object sender, EventArgs eventArgs)
        {
            OnDetailUpdated();
        }

        /// <summary>
        /// The handler is removed only on explicit disposal, and before base.Dispose runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PyramidData.DetailUpdated -= PyramidDataOnDetailUpdated; // PyramidData owned by base class, too. each needs event unhooking
            }
            base.Dispose(disposing);
        }

        public override void RenderImage(RenderParams renderParams, DisplayOptions displayOptions)
        {
            PyramidData.RenderImage(renderParams, displayOptions);
        }

        public override void ExportTile(System.Drawing.Graphics gfx, System.Drawing.Point startPoint, System.Drawing.Size expectedSize,
                                        Size srcTileImageSize, Size destTileImageSize, Brush backgroundBrush)
        {
            PyramidData.ExportTile(gfx, startPoint, expectedSize, srcTileImageSize, destTileImageSize, backgroundBrush);
        }

        public override void RecacheLowResFallback(DisplayOptions displayOptions)
        {
            PyramidData.RecacheLowResFallback(displayOptions);
        }


        public override bool TryGetBseReporting(out IBseReporting bseReporting)
        {
            bseReporting = _porosityReporting;
            return bseReporting != null;
        }
    }
}
