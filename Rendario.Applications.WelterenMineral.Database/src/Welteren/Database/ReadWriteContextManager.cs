/*
 * Gives many threads read access to a measurement database, each through its own per-thread
 * context, and serializes writes against those reads. Each read method takes a shared lock on one
 * ReaderWriterLockSlim and queries the calling thread's ThreadContextAccess, which the ThreadLocal
 * builds lazily from the factory and the shared shutdown event. Writes that go through
 * ShutDownReadThreadsAndPerformWriteAction take the exclusive lock, signal the event and wait on
 * every per-thread context. They then work on a separate write connection, reset the event and
 * replace the ThreadLocal, so each thread gets a fresh context on its next read. Queries built
 * here are materialized with ToList before the lock is released.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace Welteren.Database
{
    public class ReadWriteContextManager : IReadWriteContextManager, IDisposable
    {
        /// <summary>
        /// One pixel's global position with the spectrum id and timing of its measured point, as
        /// returned by FindXraysInsideBounds; WasLongAcquistion carries the point's
        /// IsLongAcquisition flag.
        /// </summary>
        public struct GlobalXrayPosition
        {
            public int GlobalPositionX { get; set; }
            public int GlobalPositionY { get; set; }
            public int RawSpectrumId { get; set; }
            public double LiveTime { get; set; }
            public double RealTime { get; set; }
            public bool WasLongAcquistion { get; set; }
        }

        /// <summary>
        /// Holds a shared lock from construction until Dispose, so a using block brackets a read.
        /// ReaderWriterLockSlim ties the lock to the thread that entered it, so Dispose must run on
        /// that same thread or ExitReadLock throws.
        /// </summary>
        private class ContextReadLock : IDisposable
        {
            private readonly ReaderWriterLockSlim _parentLock;

            public ContextReadLock(ReaderWriterLockSlim parentLock)
            {
                _parentLock = parentLock;
                _parentLock.EnterReadLock();
            }

            public void Dispose()
            {
                _parentLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The constructor blocks until no other thread holds a read or write lock. A thread that
        /// already holds a read lock cannot enter here, because ReaderWriterLockSlim throws on that
        /// upgrade even with recursion allowed.
        /// </summary>
        private class ContextWriteLock : IDisposable
        {
            private readonly ReaderWriterLockSlim _parentLock;

            public ContextWriteLock(ReaderWriterLockSlim parentLock)
            {
                _parentLock = parentLock;
                _parentLock.EnterWriteLock();
            }

            public void Dispose()
            {
                _parentLock.ExitWriteLock();
            }
        }

        private readonly IXRayDbContextFactory _xrayDbFactory;
        /// <summary>
        /// Replaced by a new instance after every shut-down write, so it is not readonly;
        /// trackAllValues is what lets Values enumerate the contexts of all threads for shutdown.
        /// </summary>
        private ThreadLocal<ThreadContextAccess> _threadContext;
        private ReaderWriterLockSlim _readWriteLock;
        /// <summary>
        /// Manual-reset event shared with every per-thread context; it stays signaled from Set
        /// until Reset, which is how the contexts see a shutdown request.
        /// </summary>
        private EventWaitHandle _shutdownEvent;
        private bool disposedValue;

        public ReadWriteContextManager(IXRayDbContextFactory xrayDbFactory)
        {
            // Recursion is allowed so a thread already holding a read lock, for example from
            // EnterReadLock, can call the read methods here, which take the read lock again.
            _readWriteLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
            _xrayDbFactory = xrayDbFactory;
            // The factory lambda reads _shutdownEvent only when a thread first asks for its
            // context, so creating the event on the next line is still in time.
            _threadContext = CreateThreadLocalContexts();
            _shutdownEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Signals shutdown and waits on each context created so far, without taking the write lock
        /// or resetting the event; Dispose calls it before releasing the synchronization objects.
        /// </summary>
        public void Shutdown()
        {
            _shutdownEvent.Set();
            // ToList takes a snapshot of the tracked contexts before they are waited on one after
            // another.
            _threadContext.Values.ToList().ForEach(t => t.WaitToShutdown());
        }

        /// <summary>
        /// Each thread gets its own ThreadContextAccess, built on first access, and all of them
        /// share the factory and the shutdown event.
        /// </summary>
        private ThreadLocal<ThreadContextAccess> CreateThreadLocalContexts()
        {
            return new ThreadLocal<ThreadContextAccess>(
                () => new ThreadContextAccess(_xrayDbFactory, _shutdownEvent), trackAllValues: true);
        }

        private ThreadContextAccess GetThreadLocalContext()
        {
            return _threadContext.Value;
        }

        public string GetXrayFilenameForDbConnection()
        {
            using (new ContextReadLock(_readWriteLock))
            {
                return GetThreadLocalContext().RawContext.DbConnection.GetXrayFilenameForDbConnection();
            }
        }

        public Particle LookupParticle(Guid particleId)
        {
            using (new ContextReadLock(_readWriteLock))
            {
                return GetThreadLocalContext().LookupParticle(particleId);
            }
        }

        public IList<MeasuredPoint> GetParticleMeasuredPoints(Particle particle)
        {
            using (new ContextReadLock(_readWriteLock))
            {
                // ToList enumerates the points while the read lock is held, so the caller gets a
                // list that no longer depends on the thread's context.
                return GetThreadLocalContext().GetParticleMeasuredPoints(particle).ToList();
            }
        }

        /// <summary>
        /// Enter a read lock. Use this in a using block. 
        /// Database operations involving a ReadWriteContext need a read lock on the context, 
        /// since there are database write operations involving contexts on other threads.
        /// </summary>
        /// <returns>Use it in a using block to ensure the lock is disposed of properly.</returns>
        public IDisposable EnterReadLock()
        {
            // The returned object must be disposed on the calling thread. While it is held,
            // calling a method that takes the write lock from that thread would throw.
            return new ContextReadLock(_readWriteLock);
        }

        public IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsInBounds(Guid tilesetId, Point topLeft, Point bottomRight,
            ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> lookupCache, GrainSourceXrayLoad xrayType, bool populatePositionOnly = false)
        {
            using (new ContextReadLock(_readWriteLock))
            {
                return GetThreadLocalContext().GetClassifiedPointsInBounds(tilesetId, topLeft, bottomRight, lookupCache, xrayType, populatePositionOnly);
            }
        }

        /// <summary>
        /// The classified points inside the bounds, in the tile set of the given particle.
        /// </summary>
        public IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsOverlappingBounds(Guid particleId, Point topLeft, Point bottomRight,
            ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> lookupCache, GrainSourceXrayLoad xrayType, bool populatePositionOnly,
            IStitchInformation stitchInformation, CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before the lock is taken; nothing later in the call
            // looks at the token.
            cancellationToken.ThrowIfCancellationRequested();
            using (new ContextReadLock(_readWriteLock))
            {
                var context = GetThreadLocalContext();
                // The same thread context resolves the particle's tileset and then reads the
                // points in it.
                return context.GetClassifiedPointsInBounds(context.LookupParticle(particleId).TilesetId, topLeft, bottomRight, lookupCache, xrayType, populatePositionOnly);
            }
        }

        /// <summary>
        /// The particle's grains whose bounds overlap the given bounds.
        /// </summary>
        public List<Grain> GetGrainsForParticle(Guid particleId, Rectangle bounds)
        {
            using (new ContextReadLock(_readWriteLock))
            {
                // Strict comparisons make this an overlap test that leaves out grains that only
                // touch the bounds. With bounds at X 10 and Width 10, Right is 20, so a grain with
                // RegionBounds_MinX 20 or RegionBounds_MaxX 10 is excluded. AsNoTracking keeps the
                // returned grains out of the thread context's change tracker.
                return GetThreadLocalContext().RawContext.GrainsWithBackground.AsNoTracking()
                    .Where(g => g.ParticleId == particleId && g.RegionBounds_MinX < bounds.Right && g.RegionBounds_MaxX > bounds.Left
                                && g.RegionBounds_MinY < bounds.Bottom && g.RegionBounds_MaxY > bounds.Top)
                    .ToList();
            }
        }

        public Particle GetParticleForPosition(Guid tilesetId, Point position)
        {
            using (new ContextReadLock(_readWriteLock))
            {
                return GetThreadLocalContext().GetParticleForPosition(tilesetId, position);
            }
        }

        public IEnumerable<GlobalXrayPosition> FindXraysInsideBounds(Rectangle r)
        {
            var answer = new LinkedList<GlobalXrayPosition>();

            using (new ContextReadLock(_readWriteLock))
            {
                var dbContext = GetThreadLocalContext().RawContext;
                // Opens the thread's connection if it is closed, before the query runs on it.
                if (dbContext.DbConnection.State == System.Data.ConnectionState.Closed)
                {
                    dbContext.DbConnection.Open();
                }

                // Half-open range: a rectangle at X 10, Y 20 with Width 5 and Height 3 selects X
                // 10 to 14 and Y 20 to 22, at most 15 pixels. The projection reaches the measured
                // point's fields through the navigation property within the same query.
                var pixels =
                  from pixelClassification in dbContext.PixelClassificationLookup
                  where pixelClassification.GlobalPositionX >= r.Left && pixelClassification.GlobalPositionY >= r.Top && pixelClassification.GlobalPositionX < r.Right && pixelClassification.GlobalPositionY < r.Bottom
                  select new
                  {
                      pixelClassification.GlobalPositionX,
                      pixelClassification.GlobalPositionY,
                      pixelClassification.MeasuredPoint.RawSpectrumId,
                      pixelClassification.MeasuredPoint.LiveTime,
                      pixelClassification.MeasuredPoint.RealTime,
                      pixelClassification.MeasuredPoint.IsLongAcquisition
                  };

                // ToList runs the query once, inside the lock, and the loop copies each row into a
                // struct.
                foreach (var gpPair in pixels.ToList())
                {
                    answer.AddLast(new GlobalXrayPosition
                    {
                        GlobalPositionX = gpPair.GlobalPositionX,
                        GlobalPositionY = gpPair.GlobalPositionY,
                        RawSpectrumId = gpPair.RawSpectrumId,
                        LiveTime = gpPair.LiveTime,
                        RealTime = gpPair.RealTime,
                        WasLongAcquistion = gpPair.IsLongAcquisition
                    });
                }
            }

            // The list holds only copied structs, so enumerating it later does not touch the
            // database.
            return answer;
        }

        /// <summary>
        /// Reads every grain with its properties through the calling thread's context, optionally
        /// keeping only long-acquisition grains. The range lookup is built from the kept grains
        /// alone. Throws OperationCanceledException between grains once cancellation is requested.
        /// </summary>
        public ICollection<Grain> LoadGrainsAndProperties(CancellationToken cancellationToken, out Dictionary<Guid, SolidSolutionCompositionalRangeId> solidSolutionCompositionalRangeTypeSafeLookup,
            out string tilesetDescription, bool longAcquisitionGrainsOnly = false)
        {
            // Create a cache of strongly typed compositional ranges, and the grains keyed off of the base (guid comp range)
            solidSolutionCompositionalRangeTypeSafeLookup = new Dictionary<Guid, SolidSolutionCompositionalRangeId>();
            var grains = new LinkedList<Grain>();
            using (new ContextReadLock(_readWriteLock))
            {
                var dbContext = GetThreadLocalContext().RawContext;
                // Takes the description of the first tileset row, or null if there is none.
                tilesetDescription = dbContext.TileSets.Select(t => t.Description).FirstOrDefault();

                foreach (var grain in dbContext.GrainsWithProperties())
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // Long-count quantification takes only the grains measured with a long acquisition.
                    if (longAcquisitionGrainsOnly && !grain.PropertyData.IsLongAcquisition)
                    {
                        continue;
                    }

                    grains.AddLast(grain);
                    // Only the first kept grain for each CompositionalRangeId sets its entry;
                    // later grains with the same id reuse it.
                    if (!solidSolutionCompositionalRangeTypeSafeLookup.ContainsKey(grain.CompositionalRangeId))
                    {
                        solidSolutionCompositionalRangeTypeSafeLookup[grain.CompositionalRangeId] = grain.CompositionalRange.GetTypeSafeId;
                    }
                }
            }

            return grains;
        }

        /// <summary>
        /// Stores the bulk mineralogy under the tileset's whole-measurement region of interest,
        /// with reader contexts shut down for the write.
        /// </summary>
        public void SaveBulkModalMineralogy(
          Guid tilesetId,
          Dictionary<SolidSolutionCompositionalRangeId, VolumeWeight> rawBulkMineralogy)
        {
            ShutDownReadThreadsAndPerformWriteAction(() =>
            {
                using (var dbContext = _xrayDbFactory.Connect(DbConnectMode.Write))
                {
                    // Looks for the region whose RoiNumber is the entire-measurement code. When
                    // none exists, a new region with an empty rectangle is added and saved on its
                    // own, before any record refers to it.
                    var bulkMinRoi = dbContext.RegionsOfInterest.FirstOrDefault(roi =>
                      roi.TileSetId == tilesetId && roi.RoiNumber == RegionOfInterest.EntireMeasurementRoiCode);
                    if (bulkMinRoi == null)
                    {
                        bulkMinRoi = new RegionOfInterest(tilesetId, new Rectangle());
                        dbContext.RegionsOfInterest.Add(bulkMinRoi);
                        dbContext.SaveChanges();
                    }

                    var allRoiMinRecords = new List<ModalMinRoiRecord>();
                    foreach (var kv in rawBulkMineralogy)
                    {
                        var compRange = kv.Key;
                        var areaPercent = kv.Value.AreaMicronsSquare;
                        // One record per compositional range, storing the weight's
                        // AreaMicronsSquare. Records are only added here; none already stored for
                        // the region are removed.
                        allRoiMinRecords.Add(new ModalMinRoiRecord(tilesetId, compRange, bulkMinRoi, areaPercent));
                    }

                    dbContext.RoiModalMinRecords.AddRange(allRoiMinRecords);
                    dbContext.SaveChanges();
                }
            });
        }

        /// <summary>
        /// Runs a write with no reader active. The write lock waits until every read lock is
        /// released, then every per-thread context is signalled and waited on before
        /// databaseWriteAction runs. Afterwards a new ThreadLocal replaces the old one, so each
        /// thread builds a fresh context on its next read rather than reusing one that was shut
        /// down.
        /// </summary>
        internal void ShutDownReadThreadsAndPerformWriteAction(Action databaseWriteAction)
        {
            using (new ContextWriteLock(_readWriteLock))
            {
                _shutdownEvent.Set();
                _threadContext.Values.ToList().ForEach(t => t.WaitToShutdown());
                databaseWriteAction();
                // Reset happens while the write lock is still held, so contexts created afterwards
                // through the new ThreadLocal do not see a pending shutdown.
                _shutdownEvent.Reset();
                _threadContext = CreateThreadLocalContexts();
            }
        }

        /// <summary>
        /// The bags are passed by ref because SaveGrainDataToDatabase swaps each one for a new
        /// empty bag. A lambda cannot capture ref parameters, so the swap is made on locals and
        /// passed back afterwards.
        /// </summary>
        public void WriteGrainData(
          ref ConcurrentBag<Grain> grainsToWrite,
          ref ConcurrentBag<ParticleMineralProperty> particleMineralProperties,
          ParticleWeightFactory particleWeightFactory,
          ref ConcurrentBag<ParticleSizeMetrics> particleSizeMetrics)
        {
            // Save local copies so they can be re-assigned to the (now empty) concurrent bags after shutting down all read threads
            ConcurrentBag<Grain> grainsToWriteLocalCopy = grainsToWrite;
            ConcurrentBag<ParticleMineralProperty> particleMineralPropertiesLocalCopy = particleMineralProperties;
            ConcurrentBag<ParticleSizeMetrics> particleSizeMetricsLocalCopy = particleSizeMetrics;
            ShutDownReadThreadsAndPerformWriteAction(() => SaveGrainDataToDatabase(ref grainsToWriteLocalCopy, ref particleMineralPropertiesLocalCopy, particleWeightFactory, ref particleSizeMetricsLocalCopy));
            // When data was written, the caller's variables now point to the fresh empty bags. If
            // nothing was written, they keep the original bags.
            grainsToWrite = grainsToWriteLocalCopy;
            particleMineralProperties = particleMineralPropertiesLocalCopy;
            particleSizeMetrics = particleSizeMetricsLocalCopy;
        }

        /// <summary>
        /// Writes the composition summary in one committed transaction on a new write connection,
        /// without taking either lock or shutting down the reader contexts. The SaveChanges
        /// afterwards flushes anything the context tracked.
        /// </summary>
        public void WriteParticleWeightSummary(IEnumerable<ParticleCompositionProperty> particleCompositionSummaryData)
        {
            using (var dbWriteContext = _xrayDbFactory.Connect(DbConnectMode.Write))
            {
                using (var transaction = dbWriteContext.OpenConnectionAndBeginTransaction())
                {
                    var weightPropertyWriter = new BatchParticleCompositionPropertyWriter(dbWriteContext, transaction);
                    weightPropertyWriter.WriteToDb(particleCompositionSummaryData);
                    transaction.Commit();
                }

                dbWriteContext.SaveChanges();
            }
        }

        /// <summary>
        /// Returns at once when there are neither grains nor particle mineral properties. Otherwise
        /// each bag is swapped atomically for an empty one; the items taken come from the old bags,
        /// and anything added later goes to the new ones.
        /// </summary>
        private void SaveGrainDataToDatabase(
          ref ConcurrentBag<Grain> grainsToWrite,
          ref ConcurrentBag<ParticleMineralProperty> particleMineralPropertiesToWrite,
          ParticleWeightFactory particleWeightFactory,
          ref ConcurrentBag<ParticleSizeMetrics> particleSizeMetricsToWrite)
        {
            if (grainsToWrite.IsEmpty && particleMineralPropertiesToWrite.IsEmpty)
            {
                return;
            }

            var grains = Interlocked.Exchange(ref grainsToWrite, new ConcurrentBag<Grain>()).ToList();
            // Properties, modal-mineral records and associations are gathered from the taken
            // grains, so they match the grain rows written in the same transaction.
            var properties = grains.Select(g => g.PropertyData).ToList();
            var modalMins = grains.SelectMany(g => g.ModalMinRecords).ToList();
            var associations = grains.SelectMany(g => g.Associations).ToList();
            var particleMinProperties = Interlocked.Exchange(ref particleMineralPropertiesToWrite, new ConcurrentBag<ParticleMineralProperty>()).ToList();
            // Size metrics without SizeMetrics are dropped here, and every item is removed from
            // the bag either way.
            var particleSizeMetrics = Interlocked.Exchange(ref particleSizeMetricsToWrite, new ConcurrentBag<ParticleSizeMetrics>()).Where(m => m.SizeMetrics != null).ToList();

            // The weight factory receives the grains before the database write begins.
            particleWeightFactory.AddGrainsWithProperties(grains);

            using (var dbContext = _xrayDbFactory.Connect(DbConnectMode.Write))
            {
                // The five batch writers share one transaction and run in order: grains first,
                // then the rows gathered from them, then the particle mineral properties. Commit
                // stores them together.
                using (var transaction = dbContext.OpenConnectionAndBeginTransaction())
                {
                    var bulkGrainWriter = new BatchGrainWriter(dbContext, transaction);
                    bulkGrainWriter.WriteToDb(grains);

                    var propertiesWriter = new BatchGrainPropertyWriter(dbContext, transaction);
                    propertiesWriter.WriteToDb(properties);

                    var modalMinWriter = new BatchGrainModalMinWriter(dbContext, transaction);
                    modalMinWriter.WriteToDb(modalMins);

                    var associationWriter = new BatchGrainAssociationWriter(dbContext, transaction);
                    associationWriter.WriteToDb(associations);

                    var particleMinPropertyWriter = new BatchParticleMineralPropertyWriter(dbContext, transaction);
                    particleMinPropertyWriter.WriteToDb(particleMinProperties);
                    transaction.Commit();
                }

                // Each particle's convex hull comes from the merged outline of its grains.
                foreach (var sizeMetrics in particleSizeMetrics)
                {
                    // Point.Round rounds each hull vertex with Math.Round, which rounds halves to
                    // even, so (2.5, 3.5) becomes (2, 4). These updates are saved by the
                    // SaveChanges below, after the transaction has committed.
                    dbContext.ParticleProperties.Find(sizeMetrics.ParticleId).ConvexHull = sizeMetrics.SizeMetrics.ConvexHull.Select(Point.Round).ToArray();
                }

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Writes the grains' element quantification in one transaction, with the readers shut down,
        /// in place of the measurement's earlier one.
        /// </summary>
        public void WriteBatchGrainElementQuant(IEnumerable<GrainElementQuant> grainElementQuants)
        {
            ShutDownReadThreadsAndPerformWriteAction(() =>
            {
                using (var dbContext = _xrayDbFactory.Connect(DbConnectMode.Write))
                {
                    using (var transaction = dbContext.OpenConnectionAndBeginTransaction())
                    {
                        using (var command = transaction.Connection.CreateCommand())
                        {
                            // Assigning the transaction makes the delete part of it, together with
                            // the batch insert that follows.
                            command.Transaction = transaction;
                            // Every stored quantification row is deleted inside the same
                            // transaction as the insert, so if anything fails before Commit the
                            // earlier rows stay in place.
                            command.CommandText = "DELETE FROM GrainElementQuant";
                            command.ExecuteNonQuery();
                        }

                        new BatchGrainElementQuantWriter(dbContext, transaction).WriteToDb(grainElementQuants);
                        transaction.Commit();
                    }
                }
            });
        }

        /// <summary>
        /// With disposing true, shuts the contexts down before disposing the ThreadLocal, the lock
        /// and the event. The fields are cleared on both paths, and disposedValue makes later calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Must run before the disposals below, since Shutdown uses the event and the
                    // ThreadLocal's values.
                    Shutdown();
                    _threadContext.Dispose();
                    _readWriteLock.Dispose();
                    _shutdownEvent.Dispose();
                }

                _threadContext = null;
                _readWriteLock = null;
                _shutdownEvent = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
