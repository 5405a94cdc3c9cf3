/*
 * Base for processed results read from a folder on disk. Derived classes supply the image size,
 * per-pixel lookups and rendering. The constructor stores the data source, mineral database, X-ray
 * factory, folder and composition layers, then starts loading straight away: the summed spectrum
 * file and the composition layers load as two tasks handed to CursorFactory together. Element
 * lists, BSE histograms and mineral concentrations are passed through to the composition layers
 * object. Dispose follows the standard pattern, but this base releases nothing itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResultsRendering;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using WelterenMineralModel.Classification;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;

namespace WelterenMineralModel
{
    public abstract class ProcessedResults : IProcessedResults
    {
        public abstract Size MineralogySize { get; }

        public abstract float GetBse(Point coordinate);
        public abstract Dictionary<TextureLayer, float> CustomPropertyValues(Point coordinate);
        public abstract float GetAnalysisConfidence(Point coordinate);

        public abstract void RenderImage(RenderParams renderParams, DisplayOptions displayOptions);
        public abstract void ExportTile(Graphics gfx, Point startPoint, Size expectedSize, Size srcTileImageSize,
            Size destTileImageSize, Brush backgroundBrush);

        public abstract void RecacheLowResFallback(DisplayOptions displayOptions);

        public abstract bool TryGetBseReporting(out IBseReporting bseReporting);
        public abstract IEnumerable<TextureLayer> AvailableTextureLayers();

        /// <summary>
        /// Raised through OnDetailUpdated, which derived classes call; it is null-safe when there
        /// are no subscribers.
        /// </summary>
        public event EventHandler DetailUpdated;

        private readonly string _processedFolder;

        /// <summary>
        /// Item1 is the recipe id and Item2 its name; both properties read this tuple, so it must
        /// not be null once they are used.
        /// </summary>
        private readonly Tuple<RecipeId, string> _classifiedRecipe;
        public RecipeId ClassifiedRecipeId => _classifiedRecipe.Item1;
        public string ClassifiedRecipeName => _classifiedRecipe.Item2;

        /// <summary>
        /// Stays null when SpectrumSum.ems is absent from the processed folder.
        /// </summary>
        public EmsSpectrum ChuckNorrisSpectrum { get; private set; }

        protected readonly IMeasurementDataSource _dataSource;

        protected readonly IMineralDatabase _mineralDatabase;

        public SpatialXRayDataFactory XRayDataFactory { get; private set; }

        /// <summary>
        /// Each read wraps the current factory in a new proxy, so two reads do not return the same
        /// object.
        /// </summary>
        public ISpatialXRayData XRayData => new SpatialXRayDataSimpleUsageProxy(XRayDataFactory);

        public string FolderName
        {
            get { return _processedFolder; }
        }

        protected readonly IProcessedResultsCompositionLayers _processedResultsCompositionLayers;
        public int NumPyramidLevels => _processedResultsCompositionLayers.NumPyramidLevels;

        /// <summary>
        /// Leaves every field unset and does not call LoadData, so nothing is loaded for objects
        /// built this way.
        /// </summary>
        protected ProcessedResults()
        {
        }
        protected ProcessedResults(IMeasurementDataSource dataSource, IMineralDatabase mineralDatabase, IElementDatabase elementDatabase, SpatialXRayDataFactory xrayDataFactory, string processedFolder, IProcessedResultsCompositionLayers processedResultsCompositionLayers, Tuple<RecipeId, string> classifiedRecipe)
        {
            _dataSource = dataSource;
            _mineralDatabase = mineralDatabase;
            XRayDataFactory = xrayDataFactory;
            _processedFolder = processedFolder;
            _processedResultsCompositionLayers = processedResultsCompositionLayers;
            _classifiedRecipe = classifiedRecipe;
            // Must come after the assignments, because LoadData reads _processedFolder through
            // PathTo and calls LoadData on the composition layers.
            LoadData();
        }

        protected void OnDetailUpdated()
        {
            DetailUpdated?.Invoke(this, EventArgs.Empty);
        }
        private void LoadData()
        {
            CursorFactory.ShowWaitCursorUntilTasksComplete(
                new List<Task>
                {
                    //We want to load chuckNorrisSpectrum synchronously for the Composition messes so DiagnosticReports will work.
                    //However the Task.Run still appears to be useful, because it allows loadBfolder() to run on a different thread and everything just seems to get along better 
                    //than if I call Task.Wait.
                    Task.Run(
                        () =>
                        {
                            // The path is resolved from the processed folder, so with folder
                            // "C:\r" this is "C:\r\SpectrumSum.ems".
                            string chuckNorrisEMS = PathTo("SpectrumSum.ems");
                            if (File.Exists(chuckNorrisEMS))
                            {
                                using (var spectrumReader = new StreamReader(new FileStream(chuckNorrisEMS, FileMode.Open, FileAccess.Read)))
                                {
                                    ChuckNorrisSpectrum = EmsSpectrum.LoadFromEMSStream(spectrumReader, false);
                                }
                            }
                            else
                            {
                                // Clears any previous spectrum so a missing file never leaves
                                // stale data behind.
                                ChuckNorrisSpectrum = null;
                            }
                        }),
                    _processedResultsCompositionLayers.LoadData()
                });
        }

        /// <summary>
        /// The base always throws; only an override in a derived class gives a histogram.
        /// </summary>
        public virtual Histogram GetHistogram(TextureLayer layer)
        {
            throw new NotImplementedException("#59115 Histograms disabled temporarily while we implement pyramid images");
        }

        public IEnumerable<int> GetEnabledElements()
        {
            return _processedResultsCompositionLayers.BaseLayerElementImagesAvailable();
        }

        public Histogram8Bit GetBseHistogram(IImageRegion region)
        {
            return _processedResultsCompositionLayers.GetBseHistogram(region);
        }

        protected string PathTo(string filename)
        {
            return Path.Combine(_processedFolder, filename);
        }
        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer path: passes false so an override can skip managed clean-up; Dispose()
        /// suppresses it once run explicitly.
        /// </summary>
        ~ProcessedResults()
        {
            Dispose(false);
        }

        /// <summary>
        /// Empty in the base; derived classes override this to release what they hold, checking
        /// disposing before touching managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        #endregion
        
        #region Heterogeneity

        /// <param name="region">Region in mineralogy pixels.</param>
        /// <returns>A key is SolidSolutionCompositionalRange vm.Id. A value is a ImageRegionStatistics instance which
        /// has the statistics for how much of that mineral is in the provided region.</returns>
        public IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> GetMineralConcentrations(Rectangle region, int pyramidDetailLevelReduction, IProgressDisplay progressDisplay, CancellationToken cancellationToken)
        {
            // Bounds start at the origin and span MineralogySize, so a 100×80 image covers x 0–99
            // and y 0–79.
            var mineralogyImageBounds = new Rectangle(Point.Empty, MineralogySize);

            // A region wholly outside the image, such as (150,0,10,10) on a 100×80 image, returns
            // null instead of a dictionary, so callers must check for null.
            if (!mineralogyImageBounds.IntersectsWith(region))
                return null; //The region selected is not in the image , see Jira Issue TVSEMMSD-844

            return _processedResultsCompositionLayers.GetMineralConcentrations(region, pyramidDetailLevelReduction, progressDisplay, cancellationToken);
        }

        #endregion
    }
}
