/*
 * Computes element weight percentages for each grain from its fused long-count sum spectrum and
 * writes them back to the database in one batch. ComputeAllGrainQuantification opens a read-write
 * context and loads the grains. It fuses each grain's spectra in turn on the calling thread, then
 * hands each non-null spectrum to a thread-pool task, and a semaphore sized to the processor count
 * throttles how many quantify at once. The tasks share one ProcessingProgress counter and return
 * empty lists once cancellation is requested. Initialize must supply a context factory first;
 * until then the work method returns without doing anything.
 */
using System.Diagnostics;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using Welteren.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Disposable;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    public sealed class LongCountGrainQuantService : ILongCountGrainQuantService
    {
        private readonly Func<IXrayIO> _xrayIoFactory;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Not readonly because Initialize sets it after construction; while it is null,
        /// ComputeAllGrainQuantification returns immediately.
        /// </summary>
        private IXRayDbContextFactory _contextFactory;

        public ISumSpectrumElementQuantificationService SumSpectrumQuantService { get; }

        public LongCountGrainQuantService(ISumSpectrumElementQuantificationService elementQuantService,
            Func<IXrayIO> xrayIoFactory, IFileSystem fileSystem)
        {
            SumSpectrumQuantService = elementQuantService;
            _fileSystem = fileSystem;
            _xrayIoFactory = xrayIoFactory;
        }

        public void Initialize(IXRayDbContextFactory contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public void ComputeAllGrainQuantification(IProgressDisplay progressDisplay = null)
        {
            // Without a progress display, this token comes from a source that is never kept, so it
            // can never be cancelled.
            var cancellationToken = progressDisplay?.CancellationToken ?? new CancellationTokenSource().Token;
            if (_contextFactory == null)
            {
                return;
            }

            using (var contextManager = new ReadWriteContextManager(_contextFactory))
            {
                using (var grainSpectraFuser =
                        new GrainSpectraFuser(contextManager, _xrayIoFactory, _fileSystem))
                {
                    // The two out values are discarded; only the grain collection is used.
                    var grains = contextManager.LoadGrainsAndProperties(cancellationToken,
                        out var _, out var _, true);
                    var mineralQuants = ComputeGrainQuants(grainSpectraFuser, grains, progressDisplay);
                    contextManager.WriteBatchGrainElementQuant(mineralQuants);
                }
            }
        }

        private class ProcessingProgress
        {
            /// <summary>
            /// Progress is reported only on every 50th completed grain, e.g. 120 grains give
            /// updates at 50 and 100 (41.7% and 83.3%), and nothing here reports the final value.
            /// </summary>
            private const int NumGrainsToProcessBeforeProgressUpdates = 50;
            public int GrainsProcessed;
            public int TotalGrains;
            public IProgressDisplay ProgressDisplay;

            /// <summary>
            /// TotalGrains also counts grains skipped for a null spectrum, so with skips the
            /// percentage stays below 100, e.g. 150 done of 200 gives 75.
            /// </summary>
            public double PercentComplete => (double)GrainsProcessed / TotalGrains * 100;

            internal void IncrementProgress()
            {
                // Tasks finish concurrently, so the atomic increment's returned value decides the
                // update and exactly one thread reports each multiple of 50.
                if (Interlocked.Increment(ref GrainsProcessed) % NumGrainsToProcessBeforeProgressUpdates == 0)
                {
                    ProgressDisplay?.UpdateProgress(PercentComplete);
                }
            }
        }

        private IEnumerable<GrainElementQuant> ComputeGrainQuants(GrainSpectraFuser grainSpectraFuser,
            ICollection<Grain> longCountGrains, IProgressDisplay progressDisplay = null)
        {
            var processorCount = Environment.ProcessorCount;

            progressDisplay?.UpdateProgress(0);
            var concurrentGrainProcessingTasks = new List<Task<List<GrainElementQuant>>>();
            var progress = new ProcessingProgress {TotalGrains = longCountGrains.Count, ProgressDisplay = progressDisplay };

            // With 8 processors, at most 8 quantifications run at once; other tasks block in
            // WaitOne while holding pool threads.
            using (var concurrentSemaphore = new Semaphore(processorCount, processorCount))
            {
                using (new ProcessPriorityIdle(ProcessPriorityClass.Idle, ThreadPriority.Lowest))
                {
                    foreach (var grain in longCountGrains)
                    {
                        // Fusing stays sequential here, so earlier grains' tasks can already be
                        // quantifying while later grains are fused.
                        var longCountSumSpectrum = grainSpectraFuser.FuseGrainSpectra(grain);
                        if (longCountSumSpectrum == null)
                        {
                            continue;
                        }

                        var computeTask = ComputeGrainQuantificationAsync(grain, longCountSumSpectrum, progress,
                            concurrentSemaphore);
                        concurrentGrainProcessingTasks.Add(computeTask);
                    }

                    var tasks = concurrentGrainProcessingTasks.ToArray();
                    // Waits for every task before the semaphore is disposed; an exception from any
                    // task surfaces here wrapped in an AggregateException.
                    Task.WaitAll(tasks);
                }
            }

            if (progressDisplay != null)
            {
                // A cancelled run returns nothing, discarding even the results of tasks that
                // finished before cancellation.
                if (progressDisplay.CancellationToken.IsCancellationRequested)
                {
                    return new GrainElementQuant[0];
                }
            }

            // Result does not block here because WaitAll has already completed every task; the
            // flattening is lazy.
            var grainQuants = concurrentGrainProcessingTasks.SelectMany(t => t.Result);
            return grainQuants;
        }

        private static List<GrainElementQuant> TransformToGrainQuants(SingleGrainQuant elementQuant)
        {
            var grainQuants = new List<GrainElementQuant>();
            // Produces one GrainElementQuant per element, all pointing at the same grain; an empty
            // dictionary yields an empty list.
            foreach (var pair in elementQuant.ElementWeightPercent)
            {
                var atomicNumber = pair.Key;
                var weightPercent = pair.Value;
                grainQuants.Add(new GrainElementQuant(elementQuant.ReferenceGrain, atomicNumber, weightPercent));
            }

            return grainQuants;
        }

        private Task<List<GrainElementQuant>> ComputeGrainQuantificationAsync(Grain grain,
            EmsSpectrum longCountSumSpectrum, ProcessingProgress progress, Semaphore concurrentSemaphore)
        {
            // Read once when the task is scheduled, and the lambda uses this captured value.
            var selectedCompositionalRangeId = grain.CompositionalRangeId;
            var task = Task.Run(() =>
            {
                if (progress.ProgressDisplay?.CancellationToken.IsCancellationRequested ?? false)
                {
                    return new List<GrainElementQuant>();
                }

                try
                {
                    concurrentSemaphore.WaitOne();
                    // Checked again after acquiring a slot because cancellation may have been
                    // requested while this task was blocked waiting.
                    if (progress.ProgressDisplay?.CancellationToken.IsCancellationRequested ?? false)
                    {
                        return new List<GrainElementQuant>();
                    }

                    // ToDictionary throws if two assay entries share an atomic number, and that
                    // failure ends up in the WaitAll exception.
                    var quant = SumSpectrumQuantService.ComputeElementQuant(selectedCompositionalRangeId,
                        longCountSumSpectrum).DatabaseAssay.ToDictionary(o => o.AtomicNumber, o => o.Percentage);

                    var grainQuants = TransformToGrainQuants(new SingleGrainQuant
                    {
                        CompositionalRangeId = selectedCompositionalRangeId,
                        ReferenceGrain = grain,
                        ElementWeightPercent = quant
                    });
                    // Only successful quantifications advance the counter; tasks that return early
                    // on cancellation do not.
                    progress?.IncrementProgress();
                    return grainQuants;
                }
                finally
                {
                    // Also runs on the cancellation return inside the try, so the slot taken by
                    // WaitOne is always given back.
                    concurrentSemaphore.Release();
                }
                
            });
            return task;
        }
    }
}
