/*
 * Runs the element image generation step. It decides whether the elemental data must be
 * requantified and whether the image pass should run, then streams measured pixel positions
 * through a bounded producer/consumer pipeline. One reader thread fills a blocking collection with
 * batches of pixel bounds, while Parallel.ForEach on a below-normal-priority scheduler takes them
 * out, obtains quantified elements per X-ray id and passes them to the pass's ClassifyPixel. When
 * requantifying, old elemental rows are deleted first and the new records are streamed to the
 * database under a shared lock. The elapsed time is stored in a static field at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using static MoreLinq.Extensions.BatchExtension;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Measurements.Maps;

namespace WelterenMineralModel.Measurements
{
    public class ElementImageGenerationTask
    {
        /// <summary>
        /// Runs RunElementPyramidGeneration on the thread pool with the same arguments; the
        /// returned task completes or faults with that call.
        /// </summary>
        public static Task RunElementPyramidGenerationAsync(IXRayDbContext destinationContext, IDbTransaction transaction,
            IResultImagesBuilder resultImagesBuilder,
            string processedFolder, ICompositionHistograms elementHistograms,
            MapsMeasurementData measurementData, ManualResetEvent cancel, IProgressDisplay progressDisplay,
            StitchInformation stitchInformation, bool forceRun, IElementalRequantificationPass elementalRequantificationPass,
            IElementalAnalyser elementalAnalyser,
            Func<IResultImagesBuilder, string, ICompositionHistograms, IElementalImageGenerationPass> elementalImageGenerationPassFactory,
            ICollection<Rectangle> roiRegionsToReclassify = null)
        {
            return Task.Run(() => RunElementPyramidGeneration(destinationContext, transaction,
                resultImagesBuilder: resultImagesBuilder, processedFolder: processedFolder,
                elementHistograms: elementHistograms, measurementData: measurementData, cancel: cancel,
                progressDisplay: progressDisplay, forceRun: forceRun, stitchInformation: stitchInformation,
                elementalRequantificationPass: elementalRequantificationPass, elementalAnalyser: elementalAnalyser,
                elementalImageGenerationPassFactory: elementalImageGenerationPassFactory,
                roiRegionsToReclassify: roiRegionsToReclassify));
        }

        public static void RunElementPyramidGeneration(IXRayDbContext destinationContext, IDbTransaction transaction, IResultImagesBuilder resultImagesBuilder,
            string processedFolder,
            ICompositionHistograms elementHistograms, MapsMeasurementData measurementData, ManualResetEvent cancel,
            IProgressDisplay progressDisplay, StitchInformation stitchInformation, bool forceRun, IElementalRequantificationPass elementalRequantificationPass,
            IElementalAnalyser elementalAnalyser,
            Func<IResultImagesBuilder, string, ICompositionHistograms, IElementalImageGenerationPass> elementalImageGenerationPassFactory,
            ICollection<Rectangle> roiRegionsToReclassify = null)
        {
            // One consumer thread per logical processor.
            int numTasks = Environment.ProcessorCount;
            // Pixel positions are grouped two to a batch; each batch is one item in the cache and
            // one call of the loop body.
            int pixelBatchSize = 2;

            var startTime = DateTime.Now;
            var elementImageGenerationPass = elementalImageGenerationPassFactory(resultImagesBuilder, processedFolder, elementHistograms);

            // Only the first tile set is consulted; its stored quantification parameters decide
            // whether requantification is due, and First throws if there are no tile sets.
            var tileSetEntity = destinationContext.TileSets.First();
            bool shouldRequantificate = elementalRequantificationPass.ShouldRequantificate(destinationContext,
                tileSetEntity.DecodedElementalQuantificationParams);
            // Read once here so every worker passes the same correction flag to
            // RequantificateElements.
            var enableZafCorrections = elementalRequantificationPass.UsedElementalQuantificationParameters
                .EnableCorrections;
            // A due requantification counts as forcing the pass; if the pass still declines,
            // nothing below runs but the elapsed time is still recorded.
            if (elementImageGenerationPass.ShouldRun(forceRun || shouldRequantificate))
            {
                if (shouldRequantificate)
                {
                    // Old elemental classification and histogram rows are cleared before new ones
                    // are written, and the tile set now records the parameters used, so later runs
                    // compare against them.
                    destinationContext.ExecuteSql(RawSql.DeleteAllElementalClassification);
                    destinationContext.ExecuteSql(RawSql.DeletaAllElementHistograms);
                    tileSetEntity.DecodedElementalQuantificationParams =
                        elementalRequantificationPass.UsedElementalQuantificationParameters;
                }

                // The writer uses the same context and transaction; the streamed entities go out
                // through the writer that the using block disposes.
                var streamWriterFactory = new BatchQuantifiedElementWriter(destinationContext, transaction);
                using (var streamingWriter = streamWriterFactory.StreamEntitiesToDatabase())
                {
                    // Set before any worker can call RequantificateElements.
                    elementalRequantificationPass.ElementAnalyser = elementalAnalyser;
                    using (var parallelElementTaskScheduler =
                        new QueuedTaskScheduler(numTasks, "Element image generation",
                            priority: ThreadPriority.BelowNormal))
                    {
                        // A single above-normal-priority reader thread keeps the cache filled
                        // ahead of the consumers.
                        using (var readerTaskScheduler = new QueuedTaskScheduler(1, "Element image generation reader",
                            priority: ThreadPriority.AboveNormal))
                        {
                            // Lazy: the sequence is only walked by the producing task; each group
                            // is copied into an array, and the last batch holds one position when
                            // the count is odd.
                            var pixelPositions =
                                measurementData.GetPixelPositionsForElementQuantification(destinationContext,
                                        stitchInformation, roiRegionsToReclassify)
                                    .Batch(pixelBatchSize, batch => batch.ToArray());

                            // Bounded capacity of 1024 * 1024 / 2 = 524,288 batches, about
                            // 1,048,576 pixels; the producer blocks while the cache is full.
                            var pixelsPerCacheEntry = 1024 * 1024 / pixelBatchSize;
                            // Serialises calls to the streaming writer, which all workers share.
                            object lockObject = new object();
                            // use the xray reader to obtain the underlying xrayIds of each measured point
                            using (var xrayReader = measurementData.GetXRayReaderFactory(destinationContext))
                            {
                                using (var cache = new BlockingCollection<IMeasuredPointBounds[]>(pixelsPerCacheEntry))
                                {
                                    // Each batch is removed as it is taken, so only one worker
                                    // handles it, and enumeration ends once adding is complete and
                                    // the cache is empty.
                                    var consumingPartitioner = cache.GetConsumingPartitioner();

                                    using (var cancellationSource = new CancellationTokenSource())
                                    {
                                        // The same token is given to the producer's start and to
                                        // its adding, so cancelling stops it before it starts or
                                        // while it blocks on a full cache.
                                        var cancellationToken = cancellationSource.Token;
                                        using (var producingTask = Task.Factory.StartNew(() =>
                                        {
                                            // The true argument asks for the cache to be marked
                                            // complete when the positions run out, which is what
                                            // lets the consuming loop finish.
                                            cache.AddFromEnumerable(pixelPositions, true,
                                                cancellationToken);
                                        }, creationOptions: TaskCreationOptions.LongRunning,
                                            cancellationToken: cancellationToken, scheduler: readerTaskScheduler))
                                        {
                                            // Stays null if Parallel.ForEach throws, so the
                                            // finally block can tell a failed loop from a finished
                                            // one.
                                            ParallelLoopResult? loopResult = null;
                                            try
                                            {
                                                // Each worker gets its own list from the local-init
                                                // delegate and reuses it across batches, so only the
                                                // database write needs locking.
                                                loopResult = Parallel.ForEach(consumingPartitioner,
                                                    new ParallelOptions
                                                    {
                                                        TaskScheduler = parallelElementTaskScheduler,
                                                        MaxDegreeOfParallelism = numTasks
                                                    },
                                                    () => new
                                                    {
                                                        QuantifiedElementsToPersist =
                                                            new List<QuantifiedElement>()
                                                    },
                                                    (pixelArray, loopState, xrayReaderAndElementPersistence) =>
                                                    {
                                                        // for requantification: record the classification for each pixel
                                                        // in the position set
                                                        xrayReaderAndElementPersistence.QuantifiedElementsToPersist
                                                            .Clear();
                                                        for (var index = 0; index < pixelArray.Length; index++)
                                                        {
                                                            var pixel = pixelArray[index];
                                                            // we will get a null position whenever a point
                                                            // is outside the valid bounds of our
                                                            // point set
                                                            var position = pixel.PositionAndSpectrum;
                                                            if (position != null)
                                                            {
                                                                // Cancellation is checked for each valid pixel from
                                                                // two sources: the cancel event, polled without
                                                                // waiting, and the progress display's token.
                                                                // Cancelling stops the producer and Stop ends the
                                                                // loop, but the rest of the current batch is still
                                                                // processed.
                                                                if (cancel.WaitOne(0) ||
                                                                    progressDisplay.CancellationToken
                                                                        .IsCancellationRequested)
                                                                {
                                                                    cancellationSource.Cancel();
                                                                    loopState.Stop();
                                                                }

                                                                IEnumerable<QuantifiedElement> elementalRecords;
                                                                // Requantifying computes fresh records from the
                                                                // X-ray data and keeps them for persistence;
                                                                // otherwise the stored classification records are
                                                                // read back unchanged.
                                                                if (shouldRequantificate)
                                                                {
                                                                    elementalRecords =
                                                                        elementalRequantificationPass.
                                                                            RequantificateElements(
                                                                                xrayReader,
                                                                                position.XrayId,
                                                                                enableZafCorrections);
                                                                    xrayReaderAndElementPersistence
                                                                        .QuantifiedElementsToPersist
                                                                        .AddRange(elementalRecords);
                                                                }
                                                                else
                                                                {
                                                                    elementalRecords = xrayReader
                                                                        .GetElementalClassificationRecords(
                                                                            position.XrayId);
                                                                }

                                                                // Both paths feed the same ClassifyPixel, which
                                                                // updates the images over the pixel's represented
                                                                // region.
                                                                elementImageGenerationPass.ClassifyPixel(
                                                                    elementalRecords,
                                                                    position.RepresentedRegion);
                                                            }
                                                        }

                                                        // Written at most once per batch, and only when
                                                        // requantifying produced records, so the lock is
                                                        // taken once per batch rather than per pixel.
                                                        if (shouldRequantificate &&
                                                            xrayReaderAndElementPersistence
                                                                .QuantifiedElementsToPersist.Any())
                                                        {
                                                            lock (lockObject)
                                                            {
                                                                streamingWriter.AddRange(
                                                                    xrayReaderAndElementPersistence
                                                                        .QuantifiedElementsToPersist);
                                                            }
                                                        }

                                                        // Returning the same state object lets the worker
                                                        // reuse its list; the final action is empty because
                                                        // everything was already written per batch.
                                                        return xrayReaderAndElementPersistence;
                                                    }, o => { /* nothing to do in the aggregation phase */ });
                                            }
                                            finally
                                            {
                                                // After a normal loop the producer is awaited so its
                                                // exceptions surface. If the loop threw or the
                                                // producer was cancelled, the producer is cancelled,
                                                // its exceptions ignored and AggregateException
                                                // swallowed, so the loop's own exception is the one
                                                // that propagates.
                                                if (!producingTask.IsCanceled && loopResult.HasValue)
                                                {
                                                    producingTask.Wait();
                                                }
                                                else // if we are cancelled or failed, ignore any exceptions that we may have thrown
                                                {
                                                    cancellationSource.Cancel();
                                                    producingTask.IgnoreExceptions();
                                                    try
                                                    {
                                                        producingTask.Wait();
                                                    }
                                                    catch (AggregateException)
                                                    {
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Recorded even when the pass was skipped, in a static field on
            // MeasuredPointsInEdgeParticleFilter.
            MeasuredPointsInEdgeParticleFilter.ElementPyramidTime = DateTime.Now - startTime;
        }
    }
}
