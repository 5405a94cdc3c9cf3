/*
 * Declares the reads and writes on a measurement database: particle, measured-point and grain
 * lookups, classified points in a region, loading all grains with their lookup tables, and batch
 * writes of grain data, particle weights, bulk mineralogy and element quantities.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace Welteren.Database
{
    /// <summary>
    /// Reads a measurement database from many threads at once (one read-only context per thread)
    /// and writes to it with the readers shut down.
    /// </summary>
    public interface IReadWriteContextManager : IDisposable
    {
        void Shutdown();
        string GetXrayFilenameForDbConnection();
        Particle LookupParticle(Guid particleId);
        IList<MeasuredPoint> GetParticleMeasuredPoints(Particle particle);
        /// <summary>
        /// The caller holds the read lock until it disposes the returned object.
        /// </summary>
        IDisposable EnterReadLock();
        /// <summary>
        /// Points are picked by tileset and a corner pair. The lookupCache is a
        /// ConcurrentDictionary, so one cache can be shared by several reading threads.
        /// </summary>
        IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsInBounds(Guid tilesetId, Point topLeft, Point bottomRight,
            ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> lookupCache, GrainSourceXrayLoad xrayType, bool populatePositionOnly = false);
        /// <summary>
        /// Unlike GetClassifiedPointsInBounds, this takes a particle id, stitch information and a
        /// cancellation token, and populatePositionOnly has no default.
        /// </summary>
        IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsOverlappingBounds(Guid particleId, Point topLeft, Point bottomRight,
            ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> lookupCache, GrainSourceXrayLoad xrayType, bool populatePositionOnly,
            IStitchInformation stitchInformation, CancellationToken cancellationToken);
        Particle GetParticleForPosition(Guid tilesetId, Point position);
        List<Grain> GetGrainsForParticle(Guid particleId, Rectangle bounds);
        IEnumerable<ReadWriteContextManager.GlobalXrayPosition> FindXraysInsideBounds(Rectangle r);
        /// <summary>
        /// Besides the grains, it returns the compositional-range lookup and the tileset
        /// description through out parameters. longAcquisitionGrainsOnly defaults to false.
        /// </summary>
        ICollection<Grain> LoadGrainsAndProperties(CancellationToken cancellationToken, out Dictionary<Guid, SolidSolutionCompositionalRangeId> solidSolutionCompositionalRangeTypeSafeLookup,
            out string tilesetDescription, bool longAcquisitionGrainsOnly = false);
        void SaveBulkModalMineralogy(Guid tilesetId, Dictionary<SolidSolutionCompositionalRangeId, VolumeWeight> rawBulkMineralogy);
        /// <summary>
        /// The bags are passed by ref, so an implementation may replace the caller's bags, not only
        /// read them.
        /// </summary>
        void WriteGrainData(ref ConcurrentBag<Grain> grainsToWrite, ref ConcurrentBag<ParticleMineralProperty> particleMineralProperties, ParticleWeightFactory particleWeightFactory, ref ConcurrentBag<ParticleSizeMetrics> particleSizeMetrics);
        void WriteParticleWeightSummary(IEnumerable<ParticleCompositionProperty> particleCompositionSummaryData);
        void WriteBatchGrainElementQuant(IEnumerable<GrainElementQuant> grainElementQuants);
    }
}
