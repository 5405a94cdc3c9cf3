/*
 * Fills the MeasuredPointParticleLookup table, which records for every measured point the particle
 * containing it, or null. The constructor reads the tileset's background BSE threshold, stitch
 * information and BSE pixel spacing once, and throws if the tileset is missing. GenerateAndSave
 * first bins particle bounding boxes into a grid of square cells. It then streams every measured
 * point, converts its tile-relative position to a global one through the stitch information, and
 * tests only the particles binned into that point's cell. The rebuild runs in one transaction that
 * drops the index, deletes all rows, streams new rows, recreates the index and commits; it is
 * skipped when the table already looks complete, unless forceRebuild is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using static Rendario.Applications.WelterenMineral.BasicTypes.Models.Recipe;

namespace WelterenMineralModel.Classification
{
    public class MeasuredPointParticleBuilder
    {
        private readonly IXRayDbContextFactory _contextFactory;
        private readonly double _backgroundBseThreshold;
        private readonly StitchInformation _stitchInformation;
        private readonly MicronsPerPixel _bseResolution;

        public MeasuredPointParticleBuilder(IXRayDbContextFactory contextFactory, Guid tilesetId)
        {
            _contextFactory = contextFactory;
            using (var context = contextFactory.Connect())
            {
                var tileset = context.TileSets.Find(tilesetId);
                if (tileset == null)
                {
                    throw new ArgumentException("Cannot find specified tileset", nameof(tilesetId));
                }

                // A null threshold becomes 0.
                _backgroundBseThreshold = tileset.BackgroundBseThreshold.GetValueOrDefault();
                _stitchInformation = context.GetStitchInformation(tileset);
                _bseResolution = StronglyTypedDouble<MicronsPerPixel>.Create(tileset.BsePixelSpacingMicrons);
            }
        }

        public void GenerateAndSave(ICollection<Particle> particles, IProgressDisplay progressDisplay, bool forceRebuild)
        {
            var cellSize = 0;
            var particleIntersectMap = CreateParticleIntersectMap(particles, out cellSize);

            WriteParticleMeasuredPointLookupToDatabase(progressDisplay, cellSize, particleIntersectMap, forceRebuild);
        }

        private Dictionary<int, Dictionary<int, HashSet<Particle>>> CreateParticleIntersectMap(ICollection<Particle> particles, out int cellSize)
        {
            // Mean particle area in pixels, including internal porosity; with no particles it
            // falls back to 1.0, so the division is never by zero.
            var averagePixelArea = particles.Count > 0 ? particles.Sum(p => p.PropertyData.PixelAreaIncludingInternalPorosity) / (double)particles.Count : 1.0;
            // Square root of the mean area divided by the BSE pixel spacing; for example, a mean
            // area of 400 and a spacing of 0.5 give 20 / 0.5 = 40.
            var averageRadiusInPixels = StronglyTypedDouble<LengthMicrons>.Create(Math.Sqrt(averagePixelArea)) / _bseResolution;

            // Cells are four times that radius, truncated, and at least 1. A radius of 40 gives
            // 160, while any radius below 1 truncates to 0 and is raised to 1.
            cellSize = Math.Max(1, (int)averageRadiusInPixels * 4);

            // Two-level map from cell X to cell Y to the particles whose bounding boxes touch that
            // cell; only cells touched by at least one particle get an entry.
            var particleIntersectMap = new Dictionary<int, Dictionary<int, HashSet<Particle>>>();
            foreach (var particle in particles)
            {
                // Integer division maps a bounding box onto every cell it overlaps; with a cell
                // size of 160, X bounds 150 to 330 span cells 0 to 2. The lookup loop divides
                // global positions the same way, so both agree on cell indices.
                var cellXMin = particle.RegionBounds_MinX / cellSize;
                var cellXMax = particle.RegionBounds_MaxX / cellSize;
                var cellYMin = particle.RegionBounds_MinY / cellSize;
                var cellYMax = particle.RegionBounds_MaxY / cellSize;

                for (var x = cellXMin; x <= cellXMax; x++)
                {
                    Dictionary<int, HashSet<Particle>> particleSetByY;
                    if (!particleIntersectMap.TryGetValue(x, out particleSetByY))
                    {
                        particleSetByY = new Dictionary<int, HashSet<Particle>>();
                        particleIntersectMap.Add(x, particleSetByY);
                    }
                    for (var y = cellYMin; y <= cellYMax; y++)
                    {
                        HashSet<Particle> particleSet;
                        if (!particleSetByY.TryGetValue(y, out particleSet))
                        {
                            particleSet = new HashSet<Particle>();
                            particleSetByY.Add(y, particleSet);
                        }

                        particleSet.Add(particle);
                    }
                }
            }

            return particleIntersectMap;
        }


        private void WriteParticleMeasuredPointLookupToDatabase(IProgressDisplay progressDisplay, int cellSize, Dictionary<int, Dictionary<int, HashSet<Particle>>> particleIntersectMap, bool forceRebuild)
        {
            using (var writerContext = _contextFactory.Connect(DbConnectMode.Write))
            {
                var measuredPointCount = writerContext.GetRowCount<MeasuredPoint>();
                // Without forceRebuild, the rebuild is skipped only when there is one lookup row
                // per measured point and none of them has a null Particle_Id.
                if (!forceRebuild)
                {
                    var lookupCount = writerContext.GetRowCount<MeasuredPointParticleLookup>();
                    if (measuredPointCount == lookupCount)
                    {
                        var filter = "WHERE Particle_Id is null";
                        var lookupMissingCount = writerContext.GetRowCount<MeasuredPointParticleLookup>(filter);
                        if (lookupMissingCount == 0)
                        {
                            return;
                        }
                    }
                }

                // Rows are handed to the batch writer, and progress is reported, in groups of this
                // size.
                const int logEvery = 1000;

                // Clearing, inserting and index creation share this transaction, and nothing is
                // committed until the index has been recreated.
                using (var transaction = writerContext.OpenConnectionAndBeginTransaction())
                {
                    //First clear the existing table.
                    ClearExistingTable(writerContext, transaction);

                    using (var batchWriter = new BatchMeasuredPointParticleLookupWriter(writerContext, transaction).StreamEntitiesToDatabase())
                    {
                        // Projects only the id, tile indices and in-tile position of each measured
                        // point, which are enumerated row by row in the foreach below.
                        var lookups = from m in writerContext.MeasuredPoints
                                      select new
                                      {
                                          m.Id,
                                          m.TileX,
                                          m.TileY,
                                          m.PositionX,
                                          m.PositionY
                                      };
                        progressDisplay.SetProgressState(new SavingParticleDataState());
                        var lookupsFound = 0L;
                        var toWrite = new List<MeasuredPointParticleLookup>(logEvery);

                        foreach (var lookup in lookups)
                        {
                            var point = new
                            {
                                lookup.Id,
                                Tile = new Point(lookup.TileX, lookup.TileY),
                                Position = new Point(lookup.PositionX, lookup.PositionY)
                            };
                            MeasuredPointParticleLookup builtLookup = null;
                            // A point whose tile is absent from the stitch information cannot be
                            // placed globally, so it gets a null particle.
                            if (!_stitchInformation.TilesById.TryGetValue(point.Tile, out var tile))
                            {
                                builtLookup = new MeasuredPointParticleLookup(point.Id, null);
                            }
                            else
                            {
                                var globalPosition = tile.GlobalPositionFromPositionWithinTile(point.Position);
                                var cellX = globalPosition.X / cellSize;
                                var cellY = globalPosition.Y / cellSize;
                                // No map entry for the cell means no particle bounding box touches
                                // it, so the point lies outside every particle.
                                if (particleIntersectMap.ContainsKey(cellX) && particleIntersectMap[cellX].ContainsKey(cellY))
                                {
                                    var particleSet = particleIntersectMap[cellX][cellY];
                                    Guid? particleId = null;
                                    // Several particles can share a cell because only bounding
                                    // boxes were binned. The first one whose IsPointInParticle
                                    // accepts the point, tested with the background BSE threshold,
                                    // is used.
                                    foreach (var particle in particleSet)
                                    {
                                        if (particle.IsPointInParticle(globalPosition, _backgroundBseThreshold))
                                        {
                                            particleId = particle.Id;
                                            break;
                                        }
                                    }

                                    builtLookup = new MeasuredPointParticleLookup(point.Id, particleId);
                                }
                                else
                                {
                                    builtLookup = new MeasuredPointParticleLookup(point.Id, null);
                                }
                            }

                            toWrite.Add(builtLookup);

                            // Every 1000th point flushes the buffered rows and reports progress as
                            // a percentage of the measured point count; after 5000 of 20000 points
                            // it reports 25.
                            if (++lookupsFound % logEvery == 0)
                            {
                                batchWriter.AddRange(toWrite);
                                toWrite.Clear();
                                var percentagePixelsProcessed = (double)lookupsFound / measuredPointCount * 100;
                                progressDisplay.UpdateProgress(percentagePixelsProcessed);
                            }
                        }

                        // Writes the final partial group, for example the last 500 rows when there
                        // are 20500 points.
                        if (toWrite.Any())
                        {
                            batchWriter.AddRange(toWrite);
                        }
                    }
                    // The index is recreated only after the streaming writer's using block has
                    // ended, and before the commit.
                    CreateMeasuredPointParticleLookupIndex(writerContext, transaction);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Runs the stored index-creation SQL on the writer's connection, enlisted in the rebuild
        /// transaction; the connection is opened first if it is closed.
        /// </summary>
        private void CreateMeasuredPointParticleLookupIndex(IXRayDbContext context, IDbTransaction transaction)
        {
            if (context.DbConnection.State == ConnectionState.Closed)
            {
                context.DbConnection.Open();
            }

            using (var command = context.DbConnection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = RawSql.CreateMeasuredPointParticleLookupIndex;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Drops the lookup index and then deletes every row, both inside the caller's transaction.
        /// CreateMeasuredPointParticleLookupIndex restores the index after the new rows are
        /// inserted.
        /// </summary>
        private static void ClearExistingTable(IXRayDbContext context, IDbTransaction transaction)
        {
            if (context.DbConnection.State == ConnectionState.Closed)
            {
                context.DbConnection.Open();
            }

            using (var command = context.DbConnection.CreateCommand())
            {
                command.Transaction = transaction;

                command.CommandText = RawSql.DropMeasuredPointParticleLookupIndex;
                command.ExecuteNonQuery();

                command.CommandText = "DELETE FROM MeasuredPointParticleLookup";
                command.ExecuteNonQuery();
            }
        }

    }
}
