/*
 * Declares access to processed mineralogy results: image rendering and tile export, and per-point
 * BSE, custom property and confidence values. It also gives histograms and per-range
 * concentrations over a region. Results are disposable, and the DetailUpdated event lets viewers
 * react to detail changes. ImageStretching lists the ways image values can be shown, combining
 * as-measured, normalised and equalised forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;

namespace Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults
{
    public enum ImageStretching
    {
        AsMeasured,
        AsMeasured_Normalised,
        Normalised,
        Normalised_Equalised,
        Equalised,
        AsMeasured_Equalised,
        AsMeasured_Normalised_Equalised
    }

    public interface IProcessedResults : IDisposable
    {
        event EventHandler DetailUpdated;
        RecipeId ClassifiedRecipeId { get; }
        EmsSpectrum ChuckNorrisSpectrum { get; }
        Size MineralogySize {get;}
        /// <summary>
        /// SpatialXRayDataFactory returns Owned&lt;ISpatialXRayData&gt;, so whoever calls it owns
        /// and disposes each created instance. XRayData, by contrast, is a single property value.
        /// </summary>
        SpatialXRayDataFactory XRayDataFactory { get; }
        ISpatialXRayData XRayData { get; }
        string FolderName { get; }
        int NumPyramidLevels { get; }
        /// <summary>
        /// Returns statistics per compositional range for the given region at the given pyramid
        /// level reduction, taking a progress display and a cancellation token.
        /// </summary>
        IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(Rectangle region, int pyramidDetailLevelReduction, IProgressDisplay progressDisplay, CancellationToken cancellationToken);
        float GetBse(Point coordinate);
        Dictionary<TextureLayer, float> CustomPropertyValues(Point coordinate);
        float GetAnalysisConfidence(Point coordinate);
        Histogram GetHistogram(TextureLayer layer);
        void RenderImage(RenderParams renderParams, DisplayOptions displayOptions);
        void ExportTile(Graphics gfx, Point startPoint, Size expectedSize, Size srcTileImageSize, Size destTileImageSize, Brush backgroundBrush);
        void RecacheLowResFallback(DisplayOptions displayOptions);

        /// <summary>
        /// Follows the Try pattern, reporting success as a bool and returning the reporting object
        /// through the out parameter.
        /// </summary>
        bool TryGetBseReporting(out IBseReporting bseReporting);
        Histogram8Bit GetBseHistogram(IImageRegion region);
        IEnumerable<int> GetEnabledElements();
        IEnumerable<TextureLayer> AvailableTextureLayers();
    }
}
