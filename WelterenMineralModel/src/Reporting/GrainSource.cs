/*
 * Gives the grain builder read access to particles, grains and classified points through a
 * read-write context manager, and buffers the grain output before writing it. WriteGrains adds
 * grains, mineral properties and particle size metrics to concurrent bags. It writes them in one
 * batch once the grain or mineral property bag passes its size limit. Flush writes whatever
 * remains plus the particle weight summary. Writes are serialized by one lock but additions are
 * not, and Dispose releases the context manager without writing, so Flush must come first for
 * pending data to be stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Welteren.Database;

namespace WelterenMineralModel.Reporting
{
    public class GrainSource : IGrainSource, IDisposable
    {
        /// <summary>
        /// A write starts only once a bag holds more than this many items, checked after each
        /// WriteGrains call.
        /// </summary>
        public int GrainWriteBufferSize { get; set; } = 500000;
        public int ParticleMineralBufferSize { get; set; } = 500000;

        private ConcurrentBag<Grain> _grainWriteBuffer;
        private ConcurrentBag<ParticleMineralProperty> _particleMineralPropertyWriteBuffer;
        private object _grainDisposeLock;

        private readonly ParticleWeightFactory _particleWeightFactory = new ParticleWeightFactory();

        private const int DefaultGrainWriteBufferSize = 500000;
        private const int DefaultParticleMIneralBufferSize = 500000;

        private Guid _tilesetId = Guid.Empty;
        private ReadWriteContextManager _contextManager;
        private ConcurrentBag<ParticleSizeMetrics> _newParticleSizeMetricsBuffer;

        public GrainSource(ReadWriteContextManager contextManager)
        {
            _grainDisposeLock = new object();
            _grainWriteBuffer = new ConcurrentBag<Grain>();
            _particleMineralPropertyWriteBuffer = new ConcurrentBag<ParticleMineralProperty>();
            _newParticleSizeMetricsBuffer = new ConcurrentBag<ParticleSizeMetrics>();
            _contextManager = contextManager;
        }

        /// <summary>
        /// Turns the rectangle into its top-left corner and that corner moved by its size; bounds
        /// at (10, 20) sized 5 by 3 give (10, 20) and (15, 23).
        /// </summary>
        public IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsOverlappingBounds(Guid particleId,
            Rectangle fragmentBounds,
            ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> lookupCache,
            GrainSourceXrayLoad xrayType,
            bool populatePositionOnly,
            IStitchInformation stitchInformation,
            CancellationToken cancellationToken)
        {
            return _contextManager.GetClassifiedPointsOverlappingBounds(particleId, fragmentBounds.Location,
                fragmentBounds.Location + fragmentBounds.Size, lookupCache, xrayType, populatePositionOnly,
                stitchInformation, cancellationToken);
        }

        public Particle GetParticleForPosition(Guid tilesetId, Point position)
        {
            return _contextManager.GetParticleForPosition(tilesetId, position);
        }

        public List<Grain> GetGrainsForParticle(Guid particleId, Rectangle intersectedScreenAndParticleBoundingBox)
        {
            return _contextManager.GetGrainsForParticle(particleId, intersectedScreenAndParticleBoundingBox);
        }

        /// <summary>
        /// Size metrics are not counted; they are written along with whichever bag passes its
        /// limit.
        /// </summary>
        public bool DoesPendingDataToWriteExceedBufferSize()
        {
            return _grainWriteBuffer.Count > GrainWriteBufferSize ||
                   _particleMineralPropertyWriteBuffer.Count > ParticleMineralBufferSize;
        }


        public void WriteGrains(IList<Grain> grains, IList<ParticleMineralProperty> mineralProperties, ParticleSizeMetrics newParticleSizeMetrics)
        {
            // The first call must pass at least one grain, since StoreTilesetId reads the first
            // grain and First throws on an empty list.
            StoreTilesetId(grains);

            _grainWriteBuffer.AddFromEnumerable(grains);
            _particleMineralPropertyWriteBuffer.AddFromEnumerable(mineralProperties);
            _newParticleSizeMetricsBuffer.Add(newParticleSizeMetrics);
            if (DoesPendingDataToWriteExceedBufferSize())
            {
                lock (_grainDisposeLock)
                {
                    // Checked again inside the lock, so callers that queued on the lock write only
                    // if the buffers are still over a limit after the previous write.
                    if (DoesPendingDataToWriteExceedBufferSize())
                    {
                        // The bags are passed by ref, which lets the write assign new bags to
                        // these fields.
                        _contextManager.WriteGrainData(ref _grainWriteBuffer, ref _particleMineralPropertyWriteBuffer, _particleWeightFactory, ref _newParticleSizeMetricsBuffer);
                    }
                }
            }
        }

        private void StoreTilesetId(IEnumerable<Grain> grains)
        {
            if (_tilesetId == Guid.Empty)
            {
                _tilesetId = grains.First().Particle.TilesetId;
            }
        }


        public void Flush()
        {
            lock (_grainDisposeLock)
            {
                // Writes regardless of buffer size, then writes the weight summary gathered by the
                // shared ParticleWeightFactory, ordered by Id through OrderBySqlGuid.
                _contextManager.WriteGrainData(ref _grainWriteBuffer, ref _particleMineralPropertyWriteBuffer, _particleWeightFactory, ref _newParticleSizeMetricsBuffer);
                _contextManager.WriteParticleWeightSummary(_particleWeightFactory.SummaryParticleWeights.OrderBySqlGuid(pw => pw.Id));
            }
        }




        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the first call disposes the context manager; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _contextManager.Dispose();
                    _contextManager = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
