/*
 * Turns the classified X-ray measurement points of each particle into mineral grains, writes them
 * to the grain source, and totals modal mineralogy across all particles. CreateGrainsFromParticles
 * writes one background grain first, then sends particles in parallel through
 * MergeGrainsInParticle. For each particle, points are fetched per fragment, fitted to the BSE
 * mask, stripped of pore regions and fused into a neighbour lookup. MergeGrains then joins
 * touching regions of the same compositional range into grains, and the particle pass resolves
 * grain-to-grain associations, render paths and size metrics before writing. The modal mineralogy
 * builder, metadata service and lookup cache are shared by all particle workers, and the static
 * thread limit is shared by every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using ImageProcessing;
using ImageProcessing.GrainProcessing;
using ImageProcessing.MaskProcessing;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils.Disposable;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Apart from the static thread limit, every field is readonly and set once in the constructor,
    /// then only read by the stages below.
    /// </summary>
    public class GrainBuilder : IGrainBuilder
    {
        /// <summary>
        /// Stamped on every grain built by CreateGrain.
        /// </summary>
        private readonly Guid _tilesetId;
        /// <summary>
        /// Handed to the grain source when classified points are fetched for each fragment.
        /// </summary>
        private readonly IStitchInformation _stitchInformation;
        /// <summary>
        /// Fits fetched points to a fragment's mask and builds the neighbour lookup that
        /// MergeGrains walks.
        /// </summary>
        private readonly IGrainFusing _grainFusing;
        /// <summary>
        /// Produces the render path for each merged grain in MergeGrainsInParticle.
        /// </summary>
        private readonly IGrainPathCalculator _grainPathCalculator;
        /// <summary>
        /// BSE threshold used when fetching and fitting fragment points; the pore filter instead
        /// takes the backgroundThreshold argument passed to CreateGrainsFromParticles.
        /// </summary>
        private readonly double _backgroundBseThreshold;
        /// <summary>
        /// Converts the joined particle perimeter into size metrics in ComputeParticleSizeMetrics.
        /// </summary>
        private readonly MicronsPerPixel _pixelResolution;
        /// <summary>
        /// Static, so a change made through DisableParallelProcessing applies to every instance for
        /// the rest of the process; in this class it caps only the porosity filter's
        /// Parallel.ForEach.
        /// </summary>
        private static int _maxProcessingThreads = Environment.ProcessorCount;

        /// <summary>
        /// Stores its dependencies as given; no argument is checked here.
        /// </summary>
        public GrainBuilder(Guid tilesetId,
                            IStitchInformation stitchInformation,
                            IGrainFusing grainFusing,
                            IGrainPathCalculator grainPathCalculator,
                            double backgroundBseThreshold,
                            MicronsPerPixel pixelResolution)
        {
            _tilesetId = tilesetId;
            _stitchInformation = stitchInformation;
            _grainFusing = grainFusing;
            _grainPathCalculator = grainPathCalculator;
            _backgroundBseThreshold = backgroundBseThreshold;
            _pixelResolution = pixelResolution;
        }

        /// <summary>
        /// Must be called before MergeGrains
        /// </summary>
        public void DisableParallelProcessing()
        {
            // Writing the static field limits the porosity filter of all instances to one thread,
            // and nothing in this class sets it back.
            _maxProcessingThreads = 1;
            // The fusing component keeps its own setting, so it has to be told separately.
            _grainFusing.DisableParallelProcessing();
        }

        /// <summary>
        /// Recursively merges neighbours that share a compositional range id
        /// </summary>
        /// <param name="compositionalRange"></param>
        /// <param name="associations"></param>
        /// <param name="linkedRegions"></param>
        /// <param name="adjacentRegions"></param>
        /// <param name="alreadyProcessedRegions"></param>
        private void ProcessAssociations(SolidSolutionCompositionalRangeId compositionalRange
                                        , IReadOnlyDictionary<IDominantPoint, LengthMicrons> associations
                                        , HashSet<IDominantPoint> linkedRegions
                                        , Dictionary<IDominantPoint, LengthMicrons> adjacentRegions
                                        , HashSet<Guid> alreadyProcessedRegions)
        {
            // Walks the region graph with this list used as a stack, popping from the end instead
            // of recursing, so the depth of a chain of touching regions does not grow the call
            // stack. Each entry pairs a neighbour with the boundary length it shares with the
            // region that pushed it.
            var associationsToProcess
             = new LinkedList<KeyValuePair<IDominantPoint, LengthMicrons>>(associations);

            // Ends when every pushed association has been popped; an empty associations dictionary
            // leaves linkedRegions holding only the seed and adjacentRegions empty.
            while (associationsToProcess.Last != null)
            {
                var associatedRegion = associationsToProcess.Last.Value;
                associationsToProcess.RemoveLast();

                var candidateRegion = associatedRegion.Key;
                // A region can be pushed more than once through different linked neighbours; this
                // check drops the later copies and any edge pointing back into the grain being
                // built.
                if (linkedRegions.Contains(candidateRegion))
                {
                    continue; // Ignore this association
                }

                // Regions already merged into an earlier grain of this range are treated as
                // neighbours: their shared length is added to adjacentRegions instead of linking
                // them a second time.
                if (alreadyProcessedRegions.Contains(candidateRegion.Id))
                {
                    adjacentRegions.AddToTotal(associatedRegion.Key, associatedRegion.Value);
                    continue;
                }

                // Same range means the region joins the grain and its own unlinked neighbours are
                // pushed. Example: seed A (range X) touches B (X) and C (Y), and B touches D (X);
                // popping C records it as adjacent, popping B links B and pushes D, popping D
                // links it, giving linked {A, B, D}. If B also touches C, C is pushed again and
                // the B–C length is added to C's total.
                if (candidateRegion.DominantCompositionalRange == compositionalRange)
                {
                    linkedRegions.Add(associatedRegion.Key);
                    foreach (var assoc in candidateRegion.Associations)
                    {
                        if (!linkedRegions.Contains(assoc.Key))
                        {
                            associationsToProcess.AddLast(assoc);
                        }
                    }
                }
                else
                {
                    // Found a "boundary co-located" neighbour - the neighbour 
                    // is adjacent to the candidate region and is not the same
                    // as the candidate region
                    adjacentRegions.AddToTotal(associatedRegion.Key, associatedRegion.Value);
                }
            }
        }

        /// <summary>
        /// Creates a Grain from a collection of DominantRegions merged based on their
        /// common compositional range.
        /// </summary>
        /// <param name="propertyCalculator"></param>
        /// <param name="particle"></param>
        /// <param name="linkedRegions"></param>
        /// <param name="mergedGrainPerimeter"></param>
        /// <returns></returns>
        private Grain CreateGrain(IPropertyCalculator propertyCalculator
                                , Particle particle
                                , HashSet<IDominantPoint> linkedRegions
                                , out Point[] mergedGrainPerimeter)
        {
            // Grain bounds are the union of the member region bounds, and linkedRegions must be
            // non-empty or Min throws. Example: regions (0,0,10,5) and (8,3,4,10) give left 0, top
            // 0, right 12 and bottom 13, so a 12 by 13 rectangle at the origin.
            var minX = linkedRegions.Min(r => r.RegionBounds.Left);
            var minY = linkedRegions.Min(r => r.RegionBounds.Top);
            var maxX = linkedRegions.Max(r => r.RegionBounds.Right);
            var maxY = linkedRegions.Max(r => r.RegionBounds.Bottom);
            var grainBounds = new Rectangle(minX, minY, maxX - minX, maxY - minY);

            // Builds the grain's modal mineralogy: every member region contributes each range
            // found in its own ModalMineralogy, scaled by that range's share of the spectra, and
            // the contributions are then summed per range id.
            var associations = linkedRegions
                              .SelectMany(r => r.ModalMineralogy
                                                .Select(kvp =>
                                                        {
                                                            var aggregateProportionOfMineralInSpectra = kvp.Value.AggregateProportionOfMineralInSpectra;
                                                            // Pixel and greens counts are scaled by the share
                                                            // before being converted to area; for example, a
                                                            // 200-pixel region with share 0.25 contributes the
                                                            // area of 50 pixels to that range.
                                                            var regionAreaPixels = r.PixelCount * aggregateProportionOfMineralInSpectra;
                                                            var regionGreensCount = r.GreensCount * aggregateProportionOfMineralInSpectra;
                                                            // The weight is taken as stored, without scaling by
                                                            // the share.
                                                            double weight = kvp.Value.Weight;

                                                            return new
                                                                   {
                                                                       CompositionalRangeId = kvp.Key,
                                                                       OneHundredNanometerAreaScaling = r.PixelCount * aggregateProportionOfMineralInSpectra,
                                                                       GreensCount = regionGreensCount,
                                                                       PixelAreaMicrons = propertyCalculator.CalculateAreaInMicronsSquared(regionAreaPixels),
                                                                       GreensAreaMicrons = propertyCalculator.CalculateAreaInMicronsSquared(regionGreensCount),
                                                                       Weight = weight
                                                                   };
                                                        })
                              )
                              .GroupBy(m => m.CompositionalRangeId)
                              .ToDictionary(m => m.Key,
                                            group =>
                                            {
                                                // Sums over every member region carrying this range;
                                                // a range found in only one region keeps that
                                                // region's values.
                                                var pixelsArea = group.Sum(g => g.PixelAreaMicrons.Value);
                                                var greensArea = group.Sum(g => g.GreensAreaMicrons.Value);
                                                var weightSum = group.Sum(g => g.Weight);

                                                return new ModalMinRecord.ModalValue(AreaMicronsSquared.Create(pixelsArea), AreaMicronsSquared.Create(greensArea), WeightGrams.Create(weightSum));
                                            });

            // Every linked region has the seed's dominant range, because ProcessAssociations links
            // only matching regions, so an arbitrary first element of the set gives the right
            // range.
            var dominantRegion = linkedRegions.First();
            var grain = new Grain(_tilesetId, particle, dominantRegion.DominantCompositionalRange.CompositionalRange, grainBounds, associations);
            // A single long-dwell member marks the whole grain as long-dwell.
            var isLongDwellAcquisition = linkedRegions.Any(dr => dr.IsLongAcquisition);
            // These totals use the raw, unscaled pixel and greens counts of the members, unlike
            // the per-range areas above.
            var regionPixelSum = linkedRegions.Sum(lr => lr.PixelCount);
            var lrGreensSum = linkedRegions.Sum(lr => lr.GreensCount);
            var dominantRegionPerimeters = linkedRegions.Select(lr => lr.Perimeter).ToList();
            // Total weight is the sum of the per-range weights, which equals every member region's
            // stored weights added together.
            var weightSum2 = associations.Values.Select(o => o.Weight).Sum();
            // The calculator receives the grain with these totals and returns, through the out
            // parameter, the merged perimeter that MergeGrains stores as DenseGrainPerimeter.
            propertyCalculator.Calculate(grain, regionPixelSum, lrGreensSum, dominantRegionPerimeters, isLongDwellAcquisition, WeightGrams.Create(weightSum2), out mergedGrainPerimeter);

            return grain;
        }

        /// <summary>
        /// Groups a particle's regions into grains, one compositional range per loop iteration, and
        /// returns them keyed by grain id; grainMapping maps every region placed in a grain, plus
        /// the background region, to its grain.
        /// </summary>
        public Dictionary<Guid, NewGrain> MergeGrains(IPropertyCalculator propertyCalculator
                                                    , Particle particle
                                                    , IDominantPoint backgroundRegion
                                                    , Grain backgroundGrain
                                                    , ClassifiedParticlePoints classifiedParticlePoints
                                                    , CancellationToken cancellationToken
                                                    , out Dictionary<IDominantPoint, Grain> grainMapping)
        {
            // Seeded with the background, so that associations pointing at the background resolve
            // to the background grain in MergeGrainsInParticle.
            var mapping = new Dictionary<IDominantPoint, Grain>
                          {
                              { backgroundRegion, backgroundGrain }
                          };
            var grains = new Dictionary<Guid, NewGrain>();
            // Holds the tasks for larger grains; it is concurrent because range iterations may add
            // tasks from different threads.
            var backgroundConstructionThreads = new ConcurrentBag<Task>();

            // With no range ids the loop does nothing, and only the background mapping and an
            // empty grain dictionary come back.
            var mineralsToProcess = classifiedParticlePoints.AllDominantCompositionalRangeIds;
            var totalMineralsToProcess = mineralsToProcess.Count;
            ParallelForLoopExtensions.RunForLoopInParallelInReleaseModeButSequentiallyInDebugMode(totalMineralsToProcess, i =>
            {
                var mineral = mineralsToProcess[i];
                var mineralDominantRegions = classifiedParticlePoints.GetByCompositionalRangeId(mineral);
                // Per-range set of region ids already placed in a grain. It is local to this
                // iteration, so ranges never see each other's ids.
                var regionProcessed = new HashSet<Guid>();
                foreach (var dominantRegion in mineralDominantRegions)
                {
                    // Checked once per seed region, so cancellation is noticed between the grains
                    // of a range.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Regions that an earlier walk of this range already pulled into a grain are
                    // not used as new seeds.
                    if (regionProcessed.Contains(dominantRegion.Id))
                    {
                        continue; // Ignore this merged grain
                    }

                    // Both collections are declared inside the loop so that each grain-creation
                    // closure below captures its own; declaring them outside would let queued
                    // tasks see the regions of later grains.
                    var linkedRegions = new HashSet<IDominantPoint> { dominantRegion };
                    var adjacentRegions = new Dictionary<IDominantPoint, LengthMicrons>();
                    // Fills linkedRegions with the connected same-range regions and
                    // adjacentRegions with the shared lengths to everything else.
                    ProcessAssociations(dominantRegion.DominantCompositionalRange, dominantRegion.Associations, linkedRegions, adjacentRegions, regionProcessed);

                    // Mark them as processed
                    linkedRegions.ForEach(r =>
                    {
                        // A linked region whose id is already recorded would belong to two grains,
                        // so this throws instead of building overlapping grains.
                        if (regionProcessed.Contains(r.Id))
                        {
                            throw new InvalidOperationException($"A grain region is trying to be used twice during grain fusing! THis cannot happen!");
                        }
                        regionProcessed.Add(r.Id);
                    });

                    // Creates grains and computes grain properties (i.e. the render path, size etc)
                    Action performGrainCreation = () =>
                    {
                        // Runs either inline or on a pool task; the grain's bounds, modal values
                        // and properties all come from CreateGrain.
                        var grain = CreateGrain(propertyCalculator, particle, linkedRegions, out var denseGrainPerimeter);
                        // One lock guards both grains and mapping, since tasks for different
                        // grains may finish at the same time and both are plain dictionaries.
                        lock (grains)
                        {
                            foreach (var region in linkedRegions)
                            {
                                // Add throws on a duplicate key, so each region can map to only
                                // one grain.
                                mapping.Add(region, grain);
                            }

                            grains.Add(grain.Id, new NewGrain
                            {
                                Grain = grain,
                                Regions = linkedRegions,
                                Associations = adjacentRegions,
                                DenseGrainPerimeter = denseGrainPerimeter,
                            });

                        }
                    };

                    // Grains with at most six regions, and every grain of a single-range particle,
                    // are created on the current thread; for example, a 4-region grain runs
                    // inline, while a 7-region grain in a two-range particle goes to Task.Run.
                    if (totalMineralsToProcess == 1 ||
                        linkedRegions.Count <= 6) // Don't run too many threads - at a certain areas it is pointless
                    {
                        // If there are only tiny grains then render the path sequentially
                        performGrainCreation();
                        continue;
                    }

                    // The token is passed to Task.Run, so a task that has not started when
                    // cancellation arrives is never run.
                    backgroundConstructionThreads.Add(Task.Run(performGrainCreation, cancellationToken));
                }
            }, 2);
            // Waits in one-second slices; Task.WaitAll with a token throws
            // OperationCanceledException when cancelled, and a failed grain task surfaces as an
            // AggregateException.
            while (backgroundConstructionThreads.Any())
            {
                const int TIME_OUT_MS = 1000;
                // Returns true once every task in the snapshot has finished; on a timeout the loop
                // checks cancellation and waits again on a fresh snapshot of the bag.
                if (Task.WaitAll(backgroundConstructionThreads.ToArray(), TIME_OUT_MS, cancellationToken))
                {
                    break; // All threads finished
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            // The out mapping is assigned only after the wait loop, so callers see every grain's
            // entries.
            grainMapping = mapping;
            return grains;
        }

        /// <summary>
        /// Runs the whole grain pass for a tile set and returns the modal mineralogy totalled over
        /// all particles.
        /// </summary>
        public Dictionary<SolidSolutionCompositionalRangeId, VolumeWeight>
            CreateGrainsFromParticles(IPropertyCalculator propertyCalculator
                                     , IGrainSource grainSource
                                     , IMineralDatabase mineralDatabase
                                     , IProgressDisplay progressDisplay
                                     , Guid tileSetId
                                     , Particle[] particles
                                     , double backgroundThreshold
                                     , Densitygcm3 porosityDensity)
        {
            // The guard, created with idle process priority and lowest thread priority, is
            // disposed on every exit from this block, including the early return below.
            using (var priorityLowest = new ProcessPriorityIdle(ProcessPriorityClass.Idle, ThreadPriority.Lowest))
            {
                // Null or empty input returns an empty result before anything is written, not even
                // the background grain.
                if (particles == null || particles.Length == 0)
                {
                    return new Dictionary<SolidSolutionCompositionalRangeId, VolumeWeight>();
                }

                // Progress is switched to the grain-data state and reset to zero before any
                // particle runs.
                progressDisplay?.SetProgressState(ProgressStates.GenerateGrainDataState);
                progressDisplay?.UpdateProgress(0);
                var particlesProcessed = 0;
                var allParticlesCount = particles.Length;

                // One background grain and one background dominant point serve every particle, so
                // all background associations point at the same grain.
                var backgroundGrain = Grain.CreateBackgroundGrain(mineralDatabase, tileSetId);
                var backgroundDominantPoint = DominantPoint.Background(mineralDatabase);
                // The background grain is written first, with no particle mineral properties and
                // with empty size metrics under the background particle id.
                grainSource.WriteGrains(new List<Grain> { backgroundGrain }, new List<ParticleMineralProperty>(), ParticleSizeMetrics.CreateEmpty(Particle.BackgroundParticleId));

                // The metadata service, the mineralogy builder and the cache below are shared by
                // all particle workers.
                var grainMetadataService = new GrainMetadataService();
                var modalMineralogy = new ConcurrentModalMineralogyBuilder();

                // Keep a cache of guid to SolidSolutionCompositionalRangeId lookups
                var solidSolutionLookupCache = new ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId>();

                // Null when the database has no porosity range; the pore filter then checks the
                // metadata of every region.
                var porosity = mineralDatabase.FindCompositionalRangeFromRawGuid(BusinessConstants.Porosity_CompositionalRangeId)?.CompositionalRange;

                // Partition the particles and execute the Merge function on them
                Parallel.For(0
                           , particles.Length
                           , new ParallelOptions { CancellationToken = progressDisplay.CancellationToken },
                             i =>
                             {
                                 // Each iteration handles one whole particle, including writing
                                 // its grains; cancellation through the display's token makes
                                 // Parallel.For stop and throw OperationCanceledException.
                                 var particle = particles[i];
                                 MergeGrainsInParticle(propertyCalculator,
                                                       grainSource,
                                                       mineralDatabase,
                                                       progressDisplay,
                                                       backgroundThreshold,
                                                       particle,
                                                       backgroundGrain,
                                                       backgroundDominantPoint,
                                                       grainMetadataService,
                                                       modalMineralogy,
                                                       solidSolutionLookupCache,
                                                       porosity,
                                                       porosityDensity);

                                 // Interlocked.Increment gives each finished particle a distinct
                                 // count, so each multiple of 100 is reported by exactly one
                                 // thread. Example: 250 particles report 40% at 100 and 80% at
                                 // 200, then 100% after the loop.
                                 var particlesProcessedCount = Interlocked.Increment(ref particlesProcessed);
                                 if (progressDisplay != null && particlesProcessedCount % 100 == 0)
                                 {
                                     progressDisplay.UpdateProgress(particlesProcessedCount / (double)allParticlesCount * 100);
                                 }
                             });

                progressDisplay?.UpdateProgress(100);
                // Flush runs after every particle has written its grains and before the totals are
                // returned.
                grainSource.Flush();

                // The builder now holds the mineralogy of every region fused above, across all
                // particles.
                return modalMineralogy.ModalMineralogy;
            }
        }

        /// <summary>
        /// For one particle: finds and fuses its regions, merges them into grains, resolves
        /// associations and render paths for each grain, and writes the result; a particle that
        /// yields no grains writes nothing.
        /// </summary>
        public void MergeGrainsInParticle(IPropertyCalculator propertyCalculator
                                        , IGrainSource grainSource
                                        , IMineralDatabase mineralDatabase
                                        , IProgressDisplay progressDisplay
                                        , double backgroundThreshold
                                        , Particle particle
                                        , Grain backgroundGrain
                                        , IDominantPoint backgroundDominantPoint
                                        , GrainMetadataService grainMetadataService
                                        , ConcurrentModalMineralogyBuilder modalMineralogy
                                        , ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> solidSolutionLookupCache
                                        , CompositionalRange porosity
                                        , Densitygcm3 porosityDensity)
        {
            var classifiedParticlePoints = FindDominantMineralGrainsFromParticle(propertyCalculator,
                                                                                 grainSource,
                                                                                 mineralDatabase,
                                                                                 backgroundThreshold,
                                                                                 particle,
                                                                                 backgroundDominantPoint,
                                                                                 grainMetadataService,
                                                                                 solidSolutionLookupCache,
                                                                                 modalMineralogy,
                                                                                 porosity,
                                                                                 porosityDensity,
                                                                                 progressDisplay);

            // The lookup maps every region placed in a grain, and the background point, to its
            // grain; the association step below depends on it.
            var newGrains = MergeGrains(propertyCalculator, particle, backgroundDominantPoint, backgroundGrain, classifiedParticlePoints, progressDisplay.CancellationToken, out var classifiedXrayPointToGrainLookup);
            if (newGrains.Any())
            {
                // Grains are finished in parallel by index; each step reads the lookup and other
                // grains' Grain references, and writes only to its own grain.
                var grainsToProcess = newGrains.Values.ToArray();
                ParallelForLoopExtensions.RunForLoopInParallelUsingThreads(grainsToProcess.Length,
                                                                           i =>
                                                                           {
                                                                               // Adjacent regions are grouped by the grain they
                                                                               // ended up in, so lengths to several regions of one
                                                                               // neighbouring grain add up into one entry. The
                                                                               // background id maps to the background grain because
                                                                               // newGrains does not hold it, and a region missing
                                                                               // from the lookup makes the indexer throw.
                                                                               var newGrain = grainsToProcess[i];
                                                                               // Generate the association ids for the grain
                                                                               var associations = newGrain.Associations
                                                                                                          .GroupBy(dp => classifiedXrayPointToGrainLookup[dp.Key].Id)
                                                                                                          .ToDictionary(grp => grp.Key == backgroundGrain.Id
                                                                                                                                   ? backgroundGrain
                                                                                                                                   : newGrains[grp.Key].Grain,
                                                                                                                        grp =>
                                                                                                                        {
                                                                                                                            var sum = grp.Select(g => g.Value).Sum();
                                                                                                                            if (grp.Key != backgroundGrain.Id)
                                                                                                                            {
                                                                                                                                sum.Multiply(0.5); // Half because every grain will own it's own adjacency length and the adjacent zone will always be counted twice! (Where both grains note each other as neighbours)
                                                                                                                            }

                                                                                                                            return sum;
                                                                                                                        });

                                                                               // Replaces the region-level associations with the
                                                                               // grain-level ones built above.
                                                                               newGrain.Grain.SetAssociations(associations);

                                                                               // The region-level lengths are not read again in
                                                                               // this method once converted.
                                                                               newGrain.Associations = null;

                                                                               // Create the render paths
                                                                               var inputData = GrainPathInputData.GenerateInput(particle.RegionBounds, newGrain);
                                                                               // The path input is built from the particle bounds
                                                                               // and the whole NewGrain, before its regions are
                                                                               // cleared.
                                                                               var renderPath = _grainPathCalculator.GeneratePath(inputData);
                                                                               newGrain.Grain.PropertyData.RenderPath = renderPath;

                                                                               // Cleared only after path generation; nothing later
                                                                               // in this method reads Regions.
                                                                               newGrain.Regions = null;
                                                                           },
                                                                           "SVG Rendering Thread ");

                // Both the grain list and the perimeter list below come from the same unchanged
                // dictionary, so they enumerate in the same order.
                var grains = newGrains.Select(g => g.Value.Grain).ToList();
                propertyCalculator.CalculateGrainData(particle, grains);

                var dpPerimeters = newGrains.Select(g => g.Value.DenseGrainPerimeter).ToList();
                var particleSizeMetrics = ComputeParticleSizeMetrics(particle, grains, dpPerimeters);

                // Grains are written together with the particle's mineral properties and its size
                // metrics.
                grainSource.WriteGrains(grains, particle.ParticleMineralProperty, particleSizeMetrics);
            }
        }

        /// <summary>
        /// Particle size comes from one perimeter joined from every grain's dense perimeter, with
        /// the area taken as the sum of the grain pixel areas.
        /// </summary>
        private ParticleSizeMetrics ComputeParticleSizeMetrics(Particle particle, List<Grain> newGrains, List<Point[]> grainsPerimeter)
        {
            var particleSizeCalculator = new PerimeterMerge();
            var joinedPerimeter = particleSizeCalculator.JoinPerimeters(grainsPerimeter);

            // Sums the PixelArea property of each grain before wrapping it as an area.
            var areaSum = AreaMicronsSquared.Create(newGrains.Sum(g => g.Properties.PixelArea));
            
            // Particle size metrics should computed based on the merged perimeter - so any empty spaces from porosity will be excluded - otherwise you'd get crazy high (180x) max feret values
            var sizeMetrics = SizeMetricsCalculator.CalculateSizeMetrics(_pixelResolution, joinedPerimeter, areaSum);
            return new ParticleSizeMetrics(particle.Id, sizeMetrics);
        }

        /// <summary>
        /// Collects the regions of every fragment of a particle, fuses them into a neighbour
        /// lookup, and adds their mineralogy to the shared totals.
        /// </summary>
        private ClassifiedParticlePoints FindDominantMineralGrainsFromParticle(IPropertyCalculator propertyCalculator
                                                                             , IGrainSource grainSource
                                                                             , IMineralDatabase mineralDatabase
                                                                             , double backgroundThreshold
                                                                             , Particle particle
                                                                             , IDominantPoint backgroundDominantPoint
                                                                             , GrainMetadataService grainMetadataService
                                                                             , ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> solidSolutionLookupCache
                                                                             , ConcurrentModalMineralogyBuilder modalMineralogy
                                                                             , CompositionalRange porosity
                                                                             , Densitygcm3 porosityDensity
                                                                             , IProgressDisplay progressDisplay)
        {
            // Set form of the particle perimeter, passed to the fusing step that builds the
            // neighbour lookup.
            var particlePerimeter = new HashSet<Point>(particle.PropertyData.Perimeter);
            // Fragments may run in parallel, so their regions are gathered in a concurrent bag and
            // their order across fragments is not fixed.
            var unfusedGrainDominantPoints = new ConcurrentBag<IDominantPoint>();

            // Partition the fragments and execute the findMineralClusters function on them
            ParallelForLoopExtensions.RunForEachInParallelInReleaseModeButSequentiallyInDebugMode(particle.ParticleFragments,
                                                                                                  fragment =>
                                                                                                  {
                                                                                                      // Make sure the image is in memory
                                                                                                      var bseImage = fragment.BSEData.BSE;

                                                                                                      // Fetches the classified points overlapping the
                                                                                                      // fragment's global bounds; a fragment with no
                                                                                                      // points adds nothing.
                                                                                                      var classifiedGrainPoints = FindMeasurementPointsInParticleFragment(fragment, grainSource, solidSolutionLookupCache, _backgroundBseThreshold, _stitchInformation, progressDisplay.CancellationToken);
                                                                                                      if (!classifiedGrainPoints.Any())
                                                                                                      {
                                                                                                          return;
                                                                                                      }

                                                                                                      // Gives candidate regions for this fragment only;
                                                                                                      // fusion across fragments happens later, in
                                                                                                      // MergeAndStoreDominantPoints.
                                                                                                      var csvMaskGrains = _grainFusing
                                                                                                         .FitGrainsToMask(mineralDatabase,
                                                                                                                          fragment,
                                                                                                                          classifiedGrainPoints,
                                                                                                                          propertyCalculator,
                                                                                                                          _backgroundBseThreshold,
                                                                                                                          porosity,
                                                                                                                          porosityDensity,
                                                                                                                          forceAssignAllPoints: false);

                                                                                                      // Drops regions whose metadata marks them as a pore,
                                                                                                      // while regions of the porosity range are kept as
                                                                                                      // they are.
                                                                                                      var adjustedCandidateGrains = FindPointsExcludingPorosity(backgroundThreshold, grainMetadataService, fragment, csvMaskGrains, porosity);

                                                                                                      if (adjustedCandidateGrains.Any())
                                                                                                      {
                                                                                                          unfusedGrainDominantPoints.AddRange(adjustedCandidateGrains);
                                                                                                      }
                                                                                                  },
                                                                                                  progressDisplay?.CancellationToken);

            // Fusion runs once per particle over the regions of every fragment together, after all
            // fragments have been processed.
            var classifiedParticlePoints = MergeAndStoreDominantPoints(unfusedGrainDominantPoints, propertyCalculator, particlePerimeter, backgroundDominantPoint);

            // Adds each fused region's modal mineralogy to the shared totals before MergeGrains
            // runs.
            StoreGrainMineralogy(classifiedParticlePoints, modalMineralogy);
            return classifiedParticlePoints;
        }

        private ClassifiedParticlePoints MergeAndStoreDominantPoints(IReadOnlyCollection<IDominantPoint> dominantPoints
                                                                   , IPropertyCalculator propertyCalculator
                                                                   , ISet<Point> particlePerimeter
                                                                   , IDominantPoint backgroundDominantPoint)
        {
            // With no regions an empty ClassifiedParticlePoints is returned and the fusing
            // component is not called.
            if (!dominantPoints.Any())
            {
                return new ClassifiedParticlePoints();
            }

            var classifiedParticlePoints = _grainFusing
               .GenerateNeighbouringAssociationLookup(propertyCalculator, backgroundDominantPoint, particlePerimeter, dominantPoints);
            return classifiedParticlePoints;
        }

        private void StoreGrainMineralogy(ClassifiedParticlePoints classifiedParticlePoints, ConcurrentModalMineralogyBuilder modalMineralogy)
        {
            // The foreach casts each point to DominantPoint, so any other IDominantPoint
            // implementation here raises InvalidCastException.
            foreach (DominantPoint point in classifiedParticlePoints.AllDominantPoints)
            {
                modalMineralogy.AddModalMineralogy(point.ModalMineralogy);
            }
        }

        private static List<IDominantPoint> FindPointsExcludingPorosity(double backgroundThreshold
                                                                      , GrainMetadataService grainMetadataService
                                                                      , ParticleFragment fragment
                                                                      , ICollection<IDominantPoint> adjustedCandidateGrains
                                                                      , CompositionalRange porosityCompositionalRange)
        {
            // Parallel partition over the candidate grains find the grain pixel counts for each by looking index them by index in the mask
            var fragmentBSE = fragment.BSEData.BSE;
            // Workers add to it concurrently, so it is a ConcurrentBag and the returned order is
            // not fixed.
            var pointsExcludingPorosityStore = new ConcurrentBag<IDominantPoint>();
            // The local-init delegate gives each worker a lowest-priority guard, which every
            // iteration passes back and the final delegate disposes once when that worker ends.
            Parallel.ForEach(adjustedCandidateGrains,
                             new ParallelOptions { MaxDegreeOfParallelism = _maxProcessingThreads },
                             () => new ThreadPriorityIdle(ThreadPriority.Lowest),
                             (grain, porosityFilterLoopState, threadPriorityIdle) =>
                             {
                                 // Regions whose dominant range is porosity are kept without
                                 // checking their mask. Every other region is kept unless its
                                 // metadata marks it a pore.
                                 if (porosityCompositionalRange != null && grain.DominantCompositionalRange == porosityCompositionalRange.GetTypeSafeId)
                                 {
                                     pointsExcludingPorosityStore.Add(grain);
                                 }
                                 else
                                 {
                                     // A copy of the region mask is passed, together with the
                                     // fragment's BSE image, both bounds and the threshold, to
                                     // classify the region.
                                     var grainMetadata = grainMetadataService.GetGrainMetadata(grain.MaskCopy(), fragmentBSE, fragment.GlobalBounds, grain.RegionBounds, backgroundThreshold);
                                     if (grainMetadata.MetadataType != GrainMetadata.GrainMetadataType.Pore)
                                     {
                                         pointsExcludingPorosityStore.Add(grain);
                                     }
                                 }

                                 return threadPriorityIdle;
                             },
                             porosityFilterTpi =>
                             {
                                 porosityFilterTpi.Dispose();
                             });

            return pointsExcludingPorosityStore.ToList(); // Extract the grains
        }

        /// <summary>
        /// Wraps the grain source query for one fragment; the same lookup cache instance is passed
        /// for every fragment of every particle.
        /// </summary>
        private static IReadOnlyList<IClassifiedGrainPoint> FindMeasurementPointsInParticleFragment(ParticleFragment fragment
                                                                                                  , IGrainSource grainSource
                                                                                                  , ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> solidSolutionLookupCache
                                                                                                  , double backgroundBseThreshold
                                                                                                  , IStitchInformation stitchInformation
                                                                                                  , CancellationToken cancellationToken)
        {
            // Load all grains - skipping the multi edx data since it is too large an operation to be done effectively in memory
            return grainSource.GetClassifiedPointsOverlappingBounds(fragment.ParticleId,
                                                                    fragment.GlobalBounds,
                                                                    solidSolutionLookupCache,
                                                                    GrainSourceXrayLoad.Shallow,
                                                                    checkExtendedAttributes: false,
                                                                    stitchInformation: stitchInformation,
                                                                    cancellationToken);
        }
    }
}
