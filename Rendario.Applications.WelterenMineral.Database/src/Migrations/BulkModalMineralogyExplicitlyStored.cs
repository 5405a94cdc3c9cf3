/*
 * Copies bulk modal mineralogy into explicit per-tileset records and exposes them through a view,
 * all on the connection and transaction supplied by Execute.WithConnection. Up first checks
 * whether the BulkColorModalMass view exists and stops if it does. Otherwise it reads every
 * tileset id and inserts one whole-measurement region of interest per tileset. It then sums
 * ModalMinRecords pixel areas per tileset and compositional range into ModalMinRoiRecords rows
 * that point at those regions, and finally creates the view. The steps must run in this order: the
 * insert step needs the tileset-to-region map from the region step, and the view filters on the
 * region number those regions were given.
 */
using FluentMigrator;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202101211510L)]
    public class BulkModalMineralogyExplicitlyStored : MreMigration
    {
        /// <summary>
        /// Region number that marks a region covering the whole measurement; it is written into
        /// every new region row and is also the filter value in the view, so both uses must stay
        /// the same.
        /// </summary>
        private const int EntireMeasurementRoiCode = 0;
        /// <summary>
        /// Per-tileset accumulator built while reading grouped rows: the tileset id, the id of the
        /// measurement region created for it, and the summed pixel area per compositional range id.
        /// </summary>
        private class TilesetModalMineralogy
        {
            public Guid Tileset { get; set; }
            public Guid RegionOfInterest { get; set; }

            public Dictionary<Guid, double> ModalMineralogy { get; } =  new Dictionary<Guid, double>();
        }
        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                // Returning here leaves the database untouched, so a rerun never adds a second set
                // of measurement regions and records.
                if (WasMigrationRunAlready(c, t))
                {
                    return;
                }
                var tilesets = FindAllTilesetGuids(c,t);
                // Tilesets that have no ModalMinRecords still get a measurement region, just no
                // records under it.
                var bulkMeasurementRois = CreateBulkRegionOfInterestForTilesets(c,t,tilesets);
                PopulateBulkModalMineralogy(c, t, bulkMeasurementRois);
                CreateBulkColorModalMassView(c, t);
            });
        }

        private bool WasMigrationRunAlready(IDbConnection c,IDbTransaction t)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                // The count is 0 when no schema entry has the view's name; SQLite returns COUNT as
                // a 64-bit integer, hence the cast to long below.
                command.CommandText = $@"SELECT COUNT(sql) FROM sqlite_master where name='BulkColorModalMass'";
                //this should already be taken care of by the migration system, but is left in as a safety precaution
                var didItAlready = ((long)command.ExecuteScalar()) > 0;
                return didItAlready;
            }
        }

        private void CreateBulkColorModalMassView(IDbConnection c, IDbTransaction t)
        {
            // The view keeps only records whose region has the whole-measurement number.
            // MineralName is the solid solution name alone when the range is named 'All', else the
            // two names joined by ' - ' ('Garnet' and 'Low Ca' give 'Garnet - Low Ca').
            // MineralWeight is pixel area times the density from SumSpectrumMetadata for the same
            // range and tileset, so 1200 × 3.5 gives 4200. All joins are inner, so a record
            // lacking a match in any joined table is left out.
            string query = $@"CREATE VIEW BulkColorModalMass AS
SELECT mmr.TileSetId, mmr.compositionalrangeid, ccr.colour AS MineralColor ,
CASE ccr.NAME  
                                 WHEN 'All' THEN ss.NAME  
                                 ELSE ss.NAME  
                                                   || ' - ' 
                                                   || ccr.NAME 
                        END MineralName,
						mmr.PixelArea, 
						mmr.PixelArea * sumspectra.Density AS MineralWeight
FROM ModalMinRoiRecords mmr
JOIN RegionsOfInterest roi on roi.Id = mmr.RegionOfInterestId
JOIN solidsolutioncompositionalrange ccr ON mmr.compositionalrangeid = ccr.id 
JOIN solidsolutioncompositionalrangedefinition crd ON crd.id = ccr.solidsolutioncompositionalrangedefinitionid 
JOIN solidsolution ss ON ss.id = crd.solidsolutionid 
JOIN SumSpectrumMetadata sumspectra ON mmr.CompositionalRangeId = sumspectra.CompositionalRangeId and sumspectra.Tileset_Id = mmr.TilesetId 
WHERE roi.RoiNumber = {EntireMeasurementRoiCode}";
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = query;
                command.ExecuteNonQuery();
            }
        }

        static List<Guid> FindAllTilesetGuids(IDbConnection c, IDbTransaction t)
        {
            List<Guid> tilesets = new List<Guid>();
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText = @"SELECT iD FROM TileSets;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tilesets.Add(reader.GetGuid(0));
                    }
                }
            }

            return tilesets;
        }

        /// <summary>
        /// Inserts one region row per tileset and returns a map from tileset id to the new region
        /// id; ExtractModalMineralogy needs this map to hold every tileset that appears in
        /// ModalMinRecords.
        /// </summary>
        static Dictionary<Guid, Guid> CreateBulkRegionOfInterestForTilesets(IDbConnection c, IDbTransaction t, List<Guid> tilesets)
        {
            var tilesetMeasurementRoiGuids = new Dictionary<Guid, Guid>();
            foreach (var tileset in tilesets)
            {
                // A new command per tileset keeps the previous iteration's parameters from piling
                // up in the parameter collection.
                using (var command = c.CreateCommand())
                {
                    command.Transaction = t;
                    command.CommandText =
                        @"INSERT INTO RegionsOfInterest (Id,TileSetId,RoiNumber,Name,PositionX,PositionY,Width,Height,PixelsXrayed) VALUES (@Id,@TileSetId,@RoiNumber,@Name,@PositionX,@PositionY,@Width,@Height,NULL)";
                    var measurementRoiGuid = DatabaseGuidFactory.NextSequentialGuid();
                    command.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) {Value = measurementRoiGuid});
                    command.Parameters.Add(new SQLiteParameter("@TileSetId", DbType.Guid) {Value = tileset});
                    command.Parameters.Add(new SQLiteParameter("@RoiNumber", DbType.Int32) {Value = EntireMeasurementRoiCode});
                    command.Parameters.Add(new SQLiteParameter("@Name", DbType.String) {Value = "Measurement"});
                    // The region gets a zero origin and zero size, with PixelsXrayed left NULL;
                    // the view picks it out by its RoiNumber alone.
                    command.Parameters.Add(new SQLiteParameter("@PositionX", DbType.Int32) {Value = 0});
                    command.Parameters.Add(new SQLiteParameter("@PositionY", DbType.Int32) {Value = 0});
                    command.Parameters.Add(new SQLiteParameter("@Width", DbType.Int32) {Value = 0});
                    command.Parameters.Add(new SQLiteParameter("@Height", DbType.Int32) {Value = 0});
                    command.ExecuteNonQuery();
                    // If a tileset id appeared twice in the list, a second region row would be
                    // inserted and the map would keep only the later id.
                    tilesetMeasurementRoiGuids[tileset] = measurementRoiGuid;
                }
            }

            return tilesetMeasurementRoiGuids;
        }

        /// <summary>
        /// Writes one ModalMinRoiRecords row per tileset and compositional range, linked to that
        /// tileset's measurement region; each row gets a fresh id and the summed pixel area as
        /// read.
        /// </summary>
        static void PopulateBulkModalMineralogy(IDbConnection c, IDbTransaction t, Dictionary<Guid, Guid> tilesetMeasurementRoiGuids)
        {
            var modalMins = ExtractModalMineralogy(c, t, tilesetMeasurementRoiGuids);

            foreach (var tilesetModal in modalMins)
            {
                Guid tileset = tilesetModal.Tileset;
                Guid measurementRoiGuid = tilesetModal.RegionOfInterest;
                foreach (var kvp in tilesetModal.ModalMineralogy)
                {
                    Guid compositionalRange = kvp.Key;
                    double pixelArea = kvp.Value;
                    
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = t;
                        command.CommandText =
                            @"INSERT INTO ModalMinRoiRecords (Id, RegionOfInterestId, CompositionalRangeId, TileSetId, PixelArea) VALUES (@Id, @RegionOfInterestId, @CompositionalRangeId, @TileSetId, @PixelArea)";
                        command.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) {Value = DatabaseGuidFactory.NextSequentialGuid()});
                        command.Parameters.Add(new SQLiteParameter("@RegionOfInterestId", DbType.Guid) {Value = measurementRoiGuid });
                        command.Parameters.Add(new SQLiteParameter("@CompositionalRangeId", DbType.Guid) {Value = compositionalRange});
                        command.Parameters.Add(new SQLiteParameter("@TileSetId", DbType.Guid) {Value = tileset});
                        command.Parameters.Add(new SQLiteParameter("@PixelArea", DbType.Double) {Value = pixelArea });
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Reads ModalMinRecords grouped by tileset and compositional range, so each pair yields
        /// one row with its pixel areas summed; rows of 40 and 60 for the same pair give 100. The
        /// rows are folded into one TilesetModalMineralogy per tileset, found by a linear search of
        /// the list built so far.
        /// </summary>
        private static List<TilesetModalMineralogy> ExtractModalMineralogy(IDbConnection c, IDbTransaction t, Dictionary<Guid, Guid> tilesetMeasurementRoiGuids)
        {
            var tilesetModalMins = new List<TilesetModalMineralogy>();
            using (var command = c.CreateCommand())
            {
                command.Transaction = t;
                command.CommandText =
                    @"SELECT mmr.TileSetId, mmr.compositionalrangeid, SUM(mmr.PixelArea) FROM ModalMinRecords mmr GROUP BY mmr.TileSetId,mmr.CompositionalRangeId";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Guid tileset = reader.GetGuid(0);
                        Guid compositionalRange = reader.GetGuid(1);
                        double pixelArea = reader.GetDouble(2);
                        // The indexer throws KeyNotFoundException when ModalMinRecords names a
                        // tileset missing from TileSets, which aborts the migration.
                        Guid measurementRoiGuid = tilesetMeasurementRoiGuids[tileset];
                        TilesetModalMineralogy tilesetModal = tilesetModalMins.FirstOrDefault(modal => modal.Tileset == tileset);
                        if (tilesetModal == null)
                        {
                            tilesetModal = new TilesetModalMineralogy()
                            {
                                Tileset = tileset,
                                RegionOfInterest = measurementRoiGuid
                            };
                            tilesetModalMins.Add(tilesetModal);
                        }

                        // GROUP BY gives each range at most one row per tileset, so this
                        // assignment never overwrites an earlier value.
                        tilesetModal.ModalMineralogy[compositionalRange] = pixelArea;
                    }
                }
            }

            return tilesetModalMins;
        }
    }
}
