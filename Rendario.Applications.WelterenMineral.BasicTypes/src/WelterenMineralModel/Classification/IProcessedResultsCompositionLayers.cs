/*
 * Gives access to processed composition layers. It offers an asynchronous load, statistics for
 * each compositional range within a rectangle at a reduced pyramid detail level, and a recache of
 * the low-resolution fallback for the given display options. It also lists which base element
 * image layers are available and returns an 8-bit BSE histogram for a region.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;


namespace WelterenMineralModel.Classification
{
    public interface IProcessedResultsCompositionLayers
    {
       Task LoadData();

       /// <summary>
       /// Results are keyed by SolidSolutionCompositionalRangeId, the same key that
       /// ICompositionalFlattenEngine uses for its per-range results. Long requests report through
       /// progressDisplay and accept a cancellation token.
       /// </summary>
       IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(
           Rectangle coordinate, int pyramidDetailLevelReduction,
           IProgressDisplay progressDisplay, CancellationToken cancellationToken);

       void RecacheLowResFallback(DisplayOptions displayOptions);

       /// <summary>
       /// Layers created from the source element images
       /// </summary>
       IEnumerable<int> BaseLayerElementImagesAvailable();

       Histogram8Bit GetBseHistogram(IImageRegion region);

       int NumPyramidLevels { get; }
    }
}
