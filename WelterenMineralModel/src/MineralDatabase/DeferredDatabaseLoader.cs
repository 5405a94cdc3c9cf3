/*
 * Builds report-area arrays for particles and grains from the X-ray database. Each load method
 * first reads all rows on one thread, then fills a preallocated array in parallel. Each item
 * writes only to the slot of its position in the query, so the output order matches the query
 * order. Both methods share the one cancellation source passed in, which is checked while
 * buffering, before each item and through ParallelOptions. Grain loading also looks up
 * compositional ranges in the mineral database and fuses sum spectra for long-acquisition grains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using static WelterenMineralModel.Reporting.ExcelExport.GrainMorphologyDenormalisedSource;
using static WelterenMineralModel.Reporting.ExcelExport.ParticleMorphologyDenormalisedSource;
using Welteren.Database;

using Rendario.Applications.WelterenMineral.Utils.Disposable;


namespace WelterenMineralModel.MineralDatabase
{
    /// <summary>
    /// Only intended for use with unit tests or manual runs of this code in a console app.
    /// </summary>
    public sealed class DeferredDatabaseLoader : IDeferredDatabaseParticleLoader, IDeferredDatabaseGrainLoader
    {
        private readonly IXRayDbContextFactory _contextFactory;
        private readonly IMineralDatabase _database;
        /// <summary>
        /// Owned by the caller, who requests cancellation; this class only reads its state and
        /// token and never disposes it.
        /// </summary>
        private readonly CancellationTokenSource _loaderCancellationSource;
        /// <summary>
        /// Handed to GrainSpectraFuser, which is created per LoadGrains call, so every grain load
        /// gets its own fuser.
        /// </summary>
        private readonly Func<IXrayIO> _xrayIoFactory;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Copied into every GrainMineralArea together with its sum spectrum; particle areas do not
        /// use it.
        /// </summary>
        private readonly string _sumSpectrumFileExtension;

        /// <summary>
        /// Only stores its arguments; no connection is opened until one of the Load methods runs.
        /// </summary>
        public DeferredDatabaseLoader(IXRayDbContextFactory contextFactory, IMineralDatabase database, CancellationTokenSource loaderCancellationSource,
            Func<IXrayIO> xrayIoFactory, IFileSystem fileSystem, string sumSpectrumFileExtension)
        {
            _contextFactory = contextFactory;
            _database = database;
            _loaderCancellationSource = loaderCancellationSource;
            _xrayIoFactory = xrayIoFactory;
            _fileSystem = fileSystem;
            _sumSpectrumFileExtension = sumSpectrumFileExtension;
        }

        public ParticleReportArea[] LoadParticles()
        {
            // The context stays open for the whole method, including the parallel loop, and is
            // disposed after the array is returned.
            using (var db = _contextFactory.Connect())
            {
                // Particles without a CompositionProperty are dropped, so the array can be shorter
                // than the particle table; the loop body dereferences CompositionProperty
                // unchecked because of this filter.
                var particlesWithProperties = db.ParticlesWithProperties().Where(p => p.CompositionProperty != null);
                // Materialises the query on this thread before any parallel work, so the count is
                // known for sizing the array; cancellation is checked after each row is added.
                var list = new LinkedList<Particle>();
                foreach (var p in particlesWithProperties)
                {
                    list.AddLast(p);
                    if (_loaderCancellationSource.IsCancellationRequested)
                    {
                        _loaderCancellationSource.Token.ThrowIfCancellationRequested();
                    }
                }

                // Sized to the buffered count so that each index gets exactly one write; Zip pairs
                // the list with 0..Count-1, e.g. [A,B,C] becomes (A,0),(B,1),(C,2).
                var particles = new ParticleReportArea[list.Count];
                // We're going to set each particle on a different thread and don't care what the order of that processing is for this particular algorithm, 
                // just that it's done (and fast).
                Parallel.ForEach(
                    list.Zip(Enumerable.Range(0, list.Count), (particle, index) => KeyValuePair.Create(particle, index)), // Flattens IEnum of KVP attached to index into IEnum of KVP.
                    new ParallelOptions { MaxDegreeOfParallelism = System.Environment.ProcessorCount, CancellationToken = _loaderCancellationSource.Token },
                    () => new ThreadPriorityIdle(ThreadPriority.Lowest),

                    (kvp, loopState, tp) =>
                    {
                        // Each worker's thread-local value is the ThreadPriorityIdle made by the
                        // init lambda, and the body returns it unchanged so the same object
                        // reaches the final lambda. Cancellation is rechecked here so no further
                        // particle starts once it is requested.
                        if (_loaderCancellationSource.IsCancellationRequested)
                        {
                            _loaderCancellationSource.Token.ThrowIfCancellationRequested();
                        }

                        var particle = kvp.Key;
                        // StageCentroid can be null; both StageCentroidX and StageCentroidY then
                        // fall back to 0.0.
                        var centroid = particle.PropertyData.StageCentroid;

                        // Perimeter goes to the constructor while PerimeterLength is a separate
                        // property; a null LongAxis or EquivalentEllipseLength becomes 0 through
                        // GetValueOrDefault, and EquivalentEllipseLength is stored as
                        // EquivalentEllipseMinorAxis.
                        var reportArea = new ParticleReportArea(particle.PropertyData.Perimeter)
                        {
                            ParticleId = particle.Id,
                            PixelAreaIncludingInternalPorosityMicronsSquared = particle.CompositionProperty.PixelArea,
                            LongAxis = particle.CompositionProperty.LongAxis.GetValueOrDefault(),
                            EquivalentCircleDiameter = particle.CompositionProperty.EquivalentCircleDiameter,
                            EquivalentEllipseMinorAxis = particle.CompositionProperty.EquivalentEllipseLength.GetValueOrDefault(),
                            GreensArea = particle.PropertyData.GreensArea,
                            PerimeterLengthMicrons = particle.PropertyData.PerimeterLength,
                            EquivalentSphericalDiameter = particle.PropertyData.ESD,
                            Weight = particle.CompositionProperty.Weight,
                            StageCentroidX = centroid?.X ?? 0.0d,
                            StageCentroidY = centroid?.Y ?? 0.0d
                        };

                        var arrayIndex = kvp.Value;

                        // The index comes from the Zip pairing, e.g. the third buffered particle
                        // carries 2 and lands in particles[2], so workers write distinct slots.
                        particles[arrayIndex] = reportArea;
                        return tp;
                    },

                    // finally, after all the threads all done.
                    tp =>
                    {
                        // Runs once per worker after its last item, disposing the priority object
                        // that worker created.
                        tp.Dispose();
                    });
                // Parallel.ForEach returns only after every worker has finished, so every slot has
                // been written by now.
                return particles;
            }
        }

        /// <summary>
        /// Returns one entry per loaded grain in load order. Slots for grains whose compositional
        /// range is absent from the mineral database stay null, and the method returns an empty
        /// array when NotSupportedException is caught.
        /// </summary>
        public GrainMineralArea[] LoadGrains()
        {
            try
            {
                // The context manager and the fuser are used inside the parallel loop, so both
                // using blocks enclose it and dispose them only after the loop ends.
                using (var context = new ReadWriteContextManager(_contextFactory))
                {
                    using (var grainSpectrumFuser = new GrainSpectraFuser(context, _xrayIoFactory, _fileSystem))
                    {
                        // Besides the grains, this gives through out parameters the lookup from
                        // compositional range id to mineral type and the tileset description that
                        // every grain area receives.
                        var grains = context.LoadGrainsAndProperties(_loaderCancellationSource.Token, out var solidSolutionCompositionalRangeTypeSafeLookup, out var tilesetDescription);
                        // Sized to all grains, including any that get no entry below.
                        var grainArray = new GrainMineralArea[grains.Count];
                        var missingMinerals = 0;
                        Parallel.ForEach(
                            grains.Zip(Enumerable.Range(0, grains.Count), (grain, index) => KeyValuePair.Create(grain, index)),
                            // Flattens IEnum of KVP attached to index into IEnum of KVP.
                            new ParallelOptions { MaxDegreeOfParallelism = System.Environment.ProcessorCount, CancellationToken = _loaderCancellationSource.Token },
                            () => new ThreadPriorityIdle(ThreadPriority.Lowest),

                            (kvp, loopState, tp) =>
                            {
                                // The same per-item cancellation check as in LoadParticles.
                                if (_loaderCancellationSource.IsCancellationRequested)
                                {
                                    _loaderCancellationSource.Token.ThrowIfCancellationRequested();
                                }

                                var grain = kvp.Key;

                                var arrayIndex = kvp.Value;

                                // A null entry means the mineral database has no range for this
                                // id, so no area is built and the slot keeps its default null.
                                if (_database.TryGetCompositionalRangeEntry(grain.CompositionalRangeId) == null)
                                {
                                    Interlocked.Increment(ref missingMinerals);
                                }
                                else
                                {
                                    // Null for grains that are not long acquisitions; otherwise
                                    // the fuser combines the grain's spectra.
                                    var sumSpectrum = LoadSumSpectrumForGrain(grain, grain.PropertyData, grainSpectrumFuser);
                                    var centroid = grain.PropertyData.StageCentroid;

                                    // MineralName repeats the database lookup and takes the name
                                    // at the SolidSolution reporting level; nullable sizes default
                                    // to 0 and a missing centroid to 0.0.
                                    var reportArea = new GrainMineralArea(grain.PropertyData.Perimeter, _sumSpectrumFileExtension, sumSpectrum)
                                    {
                                        ParticleId = grain.ParticleId,
                                        GrainId = grain.Id,
                                        Mineral = solidSolutionCompositionalRangeTypeSafeLookup[grain.CompositionalRangeId],
                                        MineralName = _database.TryGetCompositionalRangeEntry(grain.CompositionalRangeId).Name[MineralDatabaseHierarchy.ReportingLevel.SolidSolution],
                                        TilesetDescription = tilesetDescription,
                                        PixelAreaIncludingInternalPorosityMicronsSquared = grain.PropertyData.PixelArea,
                                        LongAxis = grain.PropertyData.LongAxisMicrons.GetValueOrDefault(),
                                        EquivalentCircleDiameter = grain.PropertyData.EquivalentCircleDiameterMicrons.GetValueOrDefault(),
                                        EquivalentEllipseMinorAxis = grain.PropertyData.EquivalentEllipseSizeMicrons.GetValueOrDefault(),
                                        GreensArea = grain.PropertyData.GreensArea,
                                        PerimeterLengthMicrons = grain.PropertyData.PerimeterLengthMicrons,
                                        EquivalentSphericalDiameter = grain.PropertyData.ESD,
                                        Weight = grain.PropertyData.Weight,
                                        StageCentroidX = centroid?.X ?? 0.0d,
                                        StageCentroidY = centroid?.Y ?? 0.0d
                                    };

                                    // The index from Zip keeps each grain in its load-order slot,
                                    // with no slot shared between workers.
                                    grainArray[arrayIndex] = reportArea;
                                }

                                return tp;
                            },

                            // finally, after all the threads all done.
                            tp => { tp.Dispose(); });

                        // Returned from inside both using blocks, so the fuser and context are
                        // disposed after the array is complete.
                        return grainArray;
                    }
                }
            }
            catch (NotSupportedException)
            {
                // This is here for resolving situations where an XFD containing a unsupported custom system configuration is imported. In this case, 
                // the reporting will be run for tilesets imported using the supported configurations, and the reporting will be shown for these, but
                // no entry will be created for the unsupported configuration.

                return new GrainMineralArea[0];
            }
        }

        /// <summary>
        /// Returns null unless the grain's properties mark a long acquisition, in which case the
        /// fuser builds the spectrum from the grain.
        /// </summary>
        EmsSpectrum LoadSumSpectrumForGrain(Grain grain, GrainProperties grainProperties, GrainSpectraFuser grainSpectrumFuser)
        {
            if (!grainProperties.IsLongAcquisition)
            {
                return null;
            }
            return grainSpectrumFuser.FuseGrainSpectra(grain);
        }
    }
}
