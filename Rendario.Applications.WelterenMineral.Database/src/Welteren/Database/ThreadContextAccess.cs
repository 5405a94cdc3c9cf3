/*
 * Keeps one read-only database context open on a background task and runs spatial and particle
 * queries against it. The constructor starts the task, which connects and then waits on the
 * caller's shutdown event. Once that event is signalled, the task disposes the context and sets
 * the field to null, and WaitToShutdown blocks until that has happened. Every query reads the
 * shared _xrayDbContext, so queries only work between construction and shutdown. The spatial
 * queries filter by a bounding rectangle in the database, and some then refine the results in
 * memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;

namespace Welteren.Database
{
  public class ThreadContextAccess
  {
    /// <summary>
    /// In the position-only path only GlobalPosition and IsLongAcquisition are set; the other
    /// members keep their defaults.
    /// </summary>
    private class ClassifiedGrainPoint : IClassifiedGrainPoint
    {
      public bool IsClassified { get; set; }
      public bool IsLongAcquisition { get; set; }
      public SolidSolutionCompositionalRangeId DominantCompositionalRange { get; set; }
      public List<PixelEncodedComposition> Composition { get; set; }
      public Point GlobalPosition { get; set; }
      public Rectangle GlobalRepresentedRegion { get; set; }
      public byte[,,] RepresentedRegionMask { get; set; }
    }

    private readonly IXRayDbContextFactory _contextFactory;
    /// <summary>
    /// Signalled by the background task once Connect has returned, which releases the constructor's
    /// wait.
    /// </summary>
    private ManualResetEvent _setupCompletedEvent;
    /// <summary>
    /// Written and disposed only by the background task; it becomes null after shutdown.
    /// </summary>
    private IXRayDbContext _xrayDbContext;
    private Task _contextThread;

    public ThreadContextAccess(IXRayDbContextFactory contextFactory, EventWaitHandle shutdownEvent)
    {
      _contextFactory = contextFactory;
      _setupCompletedEvent = new ManualResetEvent(false);
      // The using block keeps the context alive until shutdownEvent is signalled, so the caller's
      // event, not this object, controls how long the connection lasts.
      _contextThread = Task.Run(
        () =>
          {
            using (_xrayDbContext = contextFactory.Connect(DbConnectMode.ReadOnly))
            {
              _setupCompletedEvent.Set();
              shutdownEvent.WaitOne();
            }
            // After shutdown, members read null here instead of a disposed context.
            _xrayDbContext = null;
          });
      // Blocks the constructor until the context is connected, so every member can use
      // _xrayDbContext right away; a connection error is rethrown here.
      WaitHandle.WaitAny(new WaitHandle[] { _setupCompletedEvent, ((IAsyncResult)_contextThread).AsyncWaitHandle });
      if (_contextThread.IsFaulted)
      {
        // GetAwaiter().GetResult() rethrows the exception from Connect itself, not wrapped in an
        // AggregateException.
        _contextThread.GetAwaiter().GetResult();
      }
    }

    public void WaitToShutdown()
    {
      // Returns only after the shutdown event has fired and the context has been disposed; Wait
      // wraps any exception from the task in an AggregateException.
      _contextThread.Wait();
    }

    public Particle LookupParticle(Guid particleId)
    {
      // Fragments and their mask data load in the same query; SingleOrDefault returns null when no
      // particle has this id.
      return _xrayDbContext.ParticlesWithBackground
        .Include(p => p.ParticleFragments)
        .Include(p => p.ParticleFragments.Select(f => f.MaskData))
        .SingleOrDefault(e => e.Id == particleId);
    }

    /// <summary>
    /// As an iterator, this method runs nothing until enumeration starts, so the query happens at
    /// that point and must come before shutdown.
    /// </summary>
    public IEnumerable<MeasuredPoint> GetParticleMeasuredPoints(Particle particle)
    {
      var particleGlobalBounds = particle.RegionBounds;

      // The box test includes all four edges, so Left 10 and Right 20 admit X from 10 through 20.
      // The Include chain brings in each point's classification down to its solid solution.
      var candidates = _xrayDbContext.PixelClassificationLookup
        .Where(pcl => (pcl.TileSetId == particle.TilesetId 
          && pcl.GlobalPositionX >= particleGlobalBounds.Left 
          && pcl.GlobalPositionX <= particleGlobalBounds.Right 
          && pcl.GlobalPositionY >= particleGlobalBounds.Top 
          && pcl.GlobalPositionY <= particleGlobalBounds.Bottom))
        .Include(pl => pl.MeasuredPoint)
        .Include(pl => pl.MeasuredPoint.PixelClassification)
        .Include(pl => pl.MeasuredPoint.PixelClassification.DominantCompositionalRange)
        .Include(pl => pl.MeasuredPoint.PixelClassification.DominantCompositionalRange.SolidSolutionCompositionalRangeDefinition)
        .Include(pl => pl.MeasuredPoint.PixelClassification.DominantCompositionalRange.SolidSolutionCompositionalRangeDefinition.SolidSolution)
        .ToList();

      foreach (var candidate in candidates)
      {
        // The exact outline test runs in memory and drops points that fall inside the box but
        // outside the particle.
        if (particle.IsPointInParticle(candidate.MeasuredPoint.PixelClassification.GlobalPosition))
        {
          yield return candidate.MeasuredPoint;
        }
      }
    }

    public Particle GetParticleForPosition(Guid tilesetId, Point position)
    {
      // Here the Max bounds are exclusive: MinX 10 and MaxX 20 match X from 10 through 19.
      var nearby = _xrayDbContext.ParticlesWithBackground.AsNoTracking()
        .Where(f => f.TilesetId == tilesetId && f.RegionBounds_MinX <= position.X && f.RegionBounds_MaxX > position.X && f.RegionBounds_MinY <= position.Y && f.RegionBounds_MaxY > position.Y)
        .ToList();
      // With no ordering, the database's return order decides which of several overlapping
      // particles is found first.
      foreach (var candidate in nearby)
      {
        if (!candidate.IsPointInParticle(position)) continue;
        return candidate;
      }

      return null;
    }

    internal IXRayDbContext RawContext { get { return _xrayDbContext; } }

    public IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsInBounds(
      Guid tilesetId,
      Point topLeft,
      Point bottomRight,
      ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> solidSolutionLookupCache,
      GrainSourceXrayLoad xrayType,
      bool populateGlobalPositionOnly
      )
    {
      // The connection is opened only when its state is Closed; any other state is left as it is.
      if (_xrayDbContext.DbConnection.State == System.Data.ConnectionState.Closed)
      {
        _xrayDbContext.DbConnection.Open();
      }

      // Position-only requests skip the classification projection and the cache.
      if (populateGlobalPositionOnly)
      {
        return GetGrainPointsInBounds(tilesetId, topLeft, bottomRight, xrayType);
      }

      // Without a cache from the caller, a fresh one is used, so resolved ids are reused only
      // within this call.
      if (solidSolutionLookupCache == null)
      {
        solidSolutionLookupCache = new ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId>();
      }

      // Right and bottom edges are exclusive: topLeft (0,0) and bottomRight (100,50) cover X 0–99
      // and Y 0–49.
      IQueryable<PixelClassificationSpatialLookup> candidates = _xrayDbContext.PixelClassificationLookup.AsNoTracking()
          .Where(pcl => (
            pcl.TileSetId == tilesetId 
            && pcl.GlobalPositionX >= topLeft.X && pcl.GlobalPositionX < bottomRight.X
            && pcl.GlobalPositionY >= topLeft.Y && pcl.GlobalPositionY < bottomRight.Y
            )
          );

      // A single projected query loads every needed value. The nullable cast lets a point without
      // a classification give a null Id.
      var points = candidates
        .Select(pcl => new {pcl.MeasuredPoint, pcl.GlobalPositionX, pcl.GlobalPositionY, pcl.MeasuredPoint.PixelClassification, Id = (Guid?)pcl.MeasuredPoint.PixelClassification.DominantCompositionalRange.Id })
        .ToList();

      var returnValue = new List<IClassifiedGrainPoint>(points.Count);
      foreach (var point in points)
      {

        SolidSolutionCompositionalRangeId typeSafeCompositionalRange = default(SolidSolutionCompositionalRangeId);
        var pc = point.PixelClassification;
        var compositionId = point.Id;
        // The cache is keyed by the range's database id. A hit skips GetTypeSafeId, and a miss
        // computes the value and stores it. Unclassified points keep the default range id.
        if (pc != null && !solidSolutionLookupCache.TryGetValue(compositionId.Value, out typeSafeCompositionalRange))
        {
          typeSafeCompositionalRange = pc.DominantCompositionalRange.GetTypeSafeId;
          // AddOrUpdate writes the computed value even if another user of a shared cache added the
          // same key first.
          solidSolutionLookupCache.AddOrUpdate(compositionId.Value, typeSafeCompositionalRange, (a, b) => typeSafeCompositionalRange);
        }

        // Unclassified points still produce an entry, with IsClassified false, a null composition
        // and an empty region.
        returnValue.Add(new ClassifiedGrainPoint
        {
          IsClassified = pc != null,
          DominantCompositionalRange = typeSafeCompositionalRange,
          Composition = pc != null ? pc.EncodedComposition : null,
          GlobalPosition = new Point(point.GlobalPositionX, point.GlobalPositionY),
          GlobalRepresentedRegion = pc != null ? pc.GlobalRepresentedRegion : Rectangle.Empty,
          RepresentedRegionMask = point.MeasuredPoint.RepresentedRegionMask, 
          IsLongAcquisition = point.MeasuredPoint.IsLongAcquisition
        });
      }
      return returnValue;
    }

    private IReadOnlyList<IClassifiedGrainPoint> GetGrainPointsInBounds(Guid tilesetId, Point topLeft, Point bottomRight, GrainSourceXrayLoad xrayType)
    {
      IQueryable<PixelClassificationSpatialLookup> candidates = null;
      // Only these two load modes are handled; any other value throws.
      switch(xrayType)
      {
        case GrainSourceXrayLoad.AllXrays:
          candidates = _xrayDbContext.PixelClassificationLookup.AsNoTracking()
          .Where(pcl => (
            pcl.TileSetId == tilesetId 
            && pcl.GlobalPositionX >= topLeft.X && pcl.GlobalPositionY >= topLeft.Y
            && pcl.GlobalPositionX < bottomRight.X && pcl.GlobalPositionY < bottomRight.Y)
          );
          break;
        case GrainSourceXrayLoad.OnlyLongCountXrays:
          // Same window as the AllXrays case, further limited to long-acquisition points.
          candidates = _xrayDbContext.PixelClassificationLookup.AsNoTracking()
          .Where(pcl => (
            pcl.TileSetId == tilesetId 
            && pcl.GlobalPositionX >= topLeft.X && pcl.GlobalPositionY >= topLeft.Y
            && pcl.GlobalPositionX < bottomRight.X && pcl.GlobalPositionY < bottomRight.Y
            && pcl.MeasuredPoint.IsLongAcquisition)
          );
          break;
        default:
          throw new NotImplementedException("Extend the xray loader type");
      }

      var returnValue = new List<IClassifiedGrainPoint>();
      if (candidates != null)
      {
        var points = candidates
          .Select(pcl => new { pcl.GlobalPositionX, pcl.GlobalPositionY, pcl.MeasuredPoint.IsLongAcquisition })
          .ToList();

        // Sizes the list to the exact count once the query has run.
        returnValue.Capacity = points.Count;

        foreach (var point in points)
        {
          returnValue.Add(new  ClassifiedGrainPoint
          {
            GlobalPosition = new Point(point.GlobalPositionX, point.GlobalPositionY),
            IsLongAcquisition = point.IsLongAcquisition,
          });
        }
      }
      return returnValue;
    }
  }
}
