/*
 * Renders the classification image pyramids from the stored pixel classifications, one page of
 * rows at a time. LoadPreamble fixes the render sink, the count-rate range and the page count up
 * front. Render then loads the first page on the caller's context and runs the rest on a
 * long-running task, which fetches later pages through fresh contexts from the factory. Each page
 * is decoded in parallel, then handed as the same array and sink to the mineral renderer, every
 * basic renderer and the count-rate renderer, each on its own lowest-priority thread. All threads
 * must finish before the next page loads, and cancellation is checked between pages.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.Renderers;

namespace WelterenMineralModel.Classification
{
    public class PyramidRenderer : IPyramidRenderer
    {
        private readonly IEnumerable<IRenderer> _basicRenderers;
        private readonly IMineralRenderer _mineralRenderer;
        private readonly ICountRateRenderer _countRateRenderer;
        private readonly IPyramidDataLoader _dataLoader;
        private readonly IRenderSinkFactory _renderSinkFactory;
        /// <summary>
        /// Rows per page, taken from the ClassifiedPixelsPageSize app setting, or 500000 when the
        /// setting is missing or is not an integer.
        /// </summary>
        private readonly int _classifiedPixelsPageSize;

        public PyramidRenderer(IEnumerable<IRenderer> basicRenderers,
            IMineralRenderer mineralRenderer,
            ICountRateRenderer countRateRenderer,
            IPyramidDataLoader dataLoader,
            IRenderSinkFactory renderSinkFactory)
        {
            _basicRenderers = basicRenderers;
            _mineralRenderer = mineralRenderer;
            _countRateRenderer = countRateRenderer;
            _dataLoader = dataLoader;
            _renderSinkFactory = renderSinkFactory;
            _classifiedPixelsPageSize = int.TryParse(ConfigurationManager.AppSettings["ClassifiedPixelsPageSize"], out _classifiedPixelsPageSize) ? _classifiedPixelsPageSize : 500000;
        }
        
        private RenderingSetup LoadPreamble(IXRayDbContext xrayDbContext, string imagesFolder)
        {
            var renderSink = _renderSinkFactory.Create(imagesFolder);
            // The count-rate range is read once for the whole data set, so the count-rate renderer
            // gets the same minimum and maximum for every page.
            var countRateMinMax = _dataLoader.GetCountRateMinMax(xrayDbContext);
            var countRateMin = countRateMinMax.Item1;
            var countRateMax = countRateMinMax.Item2;

            var totalClassifiedPixelsCount = xrayDbContext.GetRowCount<PixelClassification>();
            // For example, 1,200,000 rows at 500000 per page give ceil(2.4) = 3 pages; zero rows
            // give 0 pages, and the loop in Render does not run.
            var totalPagesWhereDataIsProcessed = GetTotalNumberOfPages(totalClassifiedPixelsCount);
            
            return new RenderingSetup()
                {
                    RenderSink = renderSink,
                    CountRateMin = countRateMin,
                    CountRateMax = countRateMax,
                    TotalPages = totalPagesWhereDataIsProcessed,
                    TotalClassifiedPixels = totalClassifiedPixelsCount
                };
        }

        public Task Render(IXRayDbContext initialXrayDbContext,
            IXRayDbContextFactory xrayDbContextFactory,
            ICollection<CompositionalRange> allMinerals,
            string imagesFolder,
            Size imageSize,
            Histogram countRateHistogram,
            CancellationToken token)
        {
            var renderingInfo = LoadPreamble(initialXrayDbContext, imagesFolder);

            // Page 0 is loaded synchronously on the caller's context before the task starts. Later
            // pages are loaded inside the task, because this variable is reset to null after each
            // page.
            var classifiedPixelsPage = LoadNextPageOfClassifiedPixels(initialXrayDbContext, 0);

            // CancellationToken.None keeps the task itself from being cancelled. The token goes to
            // the renderers instead and is checked after each page, so cancelling ends the task
            // normally.
            return Task.Factory.StartNew(() =>
            {
                for (int pageNumber = 0; pageNumber < renderingInfo.TotalPages; pageNumber++)
                {
                    if (classifiedPixelsPage == null)
                    {
                        classifiedPixelsPage = LoadNextPageOfClassifiedPixels(xrayDbContextFactory, pageNumber);
                    }

                    // EncodedComposition is read for every row in parallel before any renderer
                    // thread starts.
                    DecodeAllPixelClassifications(classifiedPixelsPage);
                    
                    // All renderers receive the same page array and render sink and run at the
                    // same time on separate threads.
                    var threadsStillProcessing = new List<Thread>()
                    {
                        StartRenderingThread(
                            _mineralRenderer.RenderMineralPyramids,
                            new RenderMineralPyramidParams(classifiedPixelsPage, allMinerals, imageSize, renderingInfo.RenderSink, token),
                            ThreadPriority.Lowest
                        )
                    };

                    threadsStillProcessing.AddRange(_basicRenderers.Select(renderer =>
                        StartRenderingThread(
                            renderer.RenderPyramid,
                            new BasicPyramidParams(classifiedPixelsPage, imageSize, renderingInfo.RenderSink, token),
                            ThreadPriority.Lowest
                        ))
                    );

                    threadsStillProcessing.Add(
                        StartRenderingThread(
                            _countRateRenderer.RenderCountRatePyramid,
                            new
                                RenderCountRateParams(classifiedPixelsPage, imageSize, renderingInfo.RenderSink, renderingInfo.CountRateMin, renderingInfo.CountRateMax, countRateHistogram, token),
                            ThreadPriority.Lowest
                        )
                    );

                    // Blocks until every renderer thread for this page has finished, so only one
                    // page is rendered at a time.
                    WaitForCompletion(threadsStillProcessing);

                    // Resetting forces the next iteration to load its page through the factory.
                    classifiedPixelsPage = null;

                    // Cancellation is observed only here, after all renderers for the current page
                    // have returned.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        private static readonly TimeSpan ThreadExitPollingInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Joins each remaining thread for up to 10 seconds per pass and drops those that have
        /// ended, repeating until none remain; an empty list returns at once.
        /// </summary>
        private static void WaitForCompletion(List<Thread> threadsStillProcessing)
        {
            while (threadsStillProcessing.Any())
            {
                var completedThreads = new List<Thread>();
                foreach (var thread in threadsStillProcessing)
                {
                    if (thread.Join(ThreadExitPollingInterval))
                    {
                        completedThreads.Add(thread);
                    }
                }

                completedThreads.ForEach(completedThread => threadsStillProcessing.Remove(completedThread));
            }
        }

        private PixelClassification[] LoadNextPageOfClassifiedPixels(IXRayDbContextFactory xrayDbContextFactory, int pageNumber)
        {
            using (var writeContext = xrayDbContextFactory.Connect())
            {
                // The factory's context is opened explicitly if it is closed, and it is disposed
                // once the page array has been returned.
                if (writeContext.DbConnection.State == System.Data.ConnectionState.Closed)
                {
                    writeContext.DbConnection.Open();
                }
                return LoadNextPageOfClassifiedPixels(writeContext, pageNumber);                           
            }
            
        }
        private PixelClassification[] LoadNextPageOfClassifiedPixels(IXRayDbContext xrayDbContext, int pageNumber)
        {
            if (xrayDbContext.DbConnection.State == System.Data.ConnectionState.Closed)
            {
                xrayDbContext.DbConnection.Open();
            }
            return _dataLoader.LoadPixelClassificationData(xrayDbContext, _classifiedPixelsPageSize, pageNumber);
        }

        private int GetTotalNumberOfPages(long totalClassifiedPixelsCount)
        {
            return (int)Math.Ceiling(((double)totalClassifiedPixelsCount) / _classifiedPixelsPageSize);
        }

        /// <summary>
        /// Runs the action on a new dedicated thread at the given priority and returns it already
        /// started, for WaitForCompletion to join.
        /// </summary>
        private Thread StartRenderingThread<TParameter>(Action<TParameter> action, TParameter parameter, ThreadPriority threadPriority = ThreadPriority.Lowest)
        {
            var renderingThread = new Thread(() =>
                                               {
                                                   action(parameter);
                                               })
                                      {
                                          Priority = threadPriority
                                      };

            renderingThread.Start();

            return renderingThread;
        }

        private sealed class RenderingSetup
        {
            public IRenderSink RenderSink { get; set; }
            public double CountRateMin { get; set; }
            public double CountRateMax { get; set; }
            public long TotalPages { get; set; }
            public long TotalClassifiedPixels { get; set; }
        }

        /// <summary>
        /// Reads EncodedComposition of every element across threads. Only the property access
        /// matters, since the read value is discarded, and the list is returned unchanged.
        /// </summary>
        private static IEnumerable<PixelClassification> DecodeAllPixelClassifications(IList<PixelClassification> allClassifiedPixels)
        {
            ParallelForLoopExtensions.RunForLoopInParallelUsingThreads(
                allClassifiedPixels.Count,
                i => { var doDecoding = allClassifiedPixels[i].EncodedComposition; }
            );
            
            return allClassifiedPixels;
        }           
    }
}
