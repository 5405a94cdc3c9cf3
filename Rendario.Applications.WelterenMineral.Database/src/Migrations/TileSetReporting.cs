/*
 * Migration that adds reporting columns to TileSets and, when the database holds exactly one tile
 * set, backfills them from files on disk and from the stored acquisition settings. Up alters the
 * table first. Then, on one connection and transaction, it takes a start time from the BSE image
 * pyramid beside the database, estimates acquisition time from pixel sizes and dwell times, and
 * looks up a description in a Maps project file located through the database's folder layout. All
 * three values are written by a single UPDATE; databases with zero or several tile sets keep the
 * column defaults.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Utils.Databases;

// ReSharper disable BuiltInTypeReferenceStyle
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201907241109)]
    public class TileSetReporting : MreMigration
    {
        /// <summary>
        /// Seconds returned when any setting needed for the estimate is null.
        /// </summary>
        private const Double DefaultAcquisitionTimeForOldMeasurements = 300.0;
        private const string TileSetsTable = "TileSets";

        private const string Survey = "Survey";
        private const string Sample = "Sample";
        private const string SizeFraction = "SizeFraction";
        private const string Description = "Description";
        private const string MeasurementStartTime = "MeasurementStartTime";
        private const string ElapsedAcquisitionTime = "ElapsedAcquisitionTime";
        private const string AdditionalTags = "AdditionalTags";
        private const string Replicate = "Replicate";

        public override void Up()
        {
            // Existing rows get DateTime.MinValue as their start time, the same value
            // GetMeasurementTimeFromBsePyramid falls back to, and 0.0 as elapsed time;
            // SizeFraction, AdditionalTags and Replicate are never backfilled.
            Alter.Table(TileSetsTable).AddColumn(Survey).AsString().Nullable()
                .AddColumn(Sample).AsString().Nullable()
                .AddColumn(SizeFraction).AsString().Nullable()
                .AddColumn(Description).AsString().Nullable()
                .AddColumn(MeasurementStartTime).AsDateTime().Nullable().SetExistingRowsTo(DateTime.MinValue)
                .AddColumn(ElapsedAcquisitionTime).AsDouble().WithDefaultValue(0.0)
                .AddColumn(AdditionalTags).AsString().Nullable()
                .AddColumn(Replicate).AsString().Nullable();
            
            Execute.WithConnection( (IDbConnection c,IDbTransaction t)=>
            {
                // The UPDATE below has no WHERE clause and would write every row, so backfilling
                // runs only when the count is exactly one.
                if( !DoesDatabaseContainOneTileSet(c,t)) return;
                DateTime measurementStartTime = GetMeasurementTimeFromBsePyramid(c, t);
                Double elapsedAcquisitionTimeInSeconds = EstimateMeasurementTimeInSeconds(c,t);
                String description = GetDescription(c,t);
                UpdateTileSet(c,t,measurementStartTime,elapsedAcquisitionTimeInSeconds,description);
            });
        }

        private void UpdateTileSet( IDbConnection c, IDbTransaction t, DateTime measurementStartTime, Double elapsedAcquisitionTimeInSeconds, String description)
        {
            using (IDbCommand u = c.CreateCommand())
            {
                u.Transaction = t;
                // Survey, Sample and Description all receive the same description text.
                u.CommandText = String.Format( "UPDATE {0} Set {1}=@SurveyText, {2}=@SampleText, {3}=@DescriptionText, {4}=@MeasurementStartTime, {5}=@ElapsedAcquisitionTime",
                    TileSetsTable,Survey,Sample,Description,MeasurementStartTime,ElapsedAcquisitionTime);
                u.Parameters.Add( new SQLiteParameter( "@SurveyText", DbType.String){Value = description});
                u.Parameters.Add( new SQLiteParameter( "@SampleText", DbType.String){Value = description});
                u.Parameters.Add( new SQLiteParameter( "@DescriptionText", DbType.String){Value = description});
                u.Parameters.Add( new SQLiteParameter( "@ElapsedAcquisitionTime", DbType.Double){Value = elapsedAcquisitionTimeInSeconds});
                u.Parameters.Add( new SQLiteParameter( "@MeasurementStartTime", DbType.DateTime){Value = measurementStartTime});
                u.ExecuteNonQuery();
            }
        }

        private Boolean DoesDatabaseContainOneTileSet(IDbConnection c,IDbTransaction t)
        {
            IDbCommand u = c.CreateCommand();
            u.Transaction = t;
            u.CommandText = String.Format("Select count(*) from {0}", TileSetsTable);
            Object o = u.ExecuteScalar();
            // SQLite returns count(*) as Int64, so the cast unboxes a long.
            return (Int64)o == 1;
        }
        
        private DateTime GetMeasurementTimeFromBsePyramid(IDbConnection c,IDbTransaction t)
        {
            // Searches beside the database file for the first subdirectory whose path contains
            // BseImage, then for tile_0.tif anywhere beneath it. That file's last write time, in
            // local time, stands for the start of measurement.
            String aggregateDirectory = Path.GetDirectoryName(c.GetMineralDatabaseFilenameFromDbConnection());
            String bseDirectory;
            try
            {
                bseDirectory = Directory.EnumerateDirectories(aggregateDirectory).
                    Where(fn => fn.Contains("BseImage")).
                    FirstOrDefault();
            }
            catch (ArgumentException)
            {
                return DateTime.MinValue;  // On a NAS for old aggregates without a pyramid, choking with an argument exception. Not sure cause; not going to chase it. 
            }
            // Each missing step returns DateTime.MinValue, the same value existing rows were
            // given.
            if (bseDirectory == null) return DateTime.MinValue;
            String lowestResImage = Directory.GetFiles(bseDirectory,"tile_0.tif",SearchOption.AllDirectories).FirstOrDefault();
            if (lowestResImage == null) return DateTime.MinValue;
            return File.GetLastWriteTime(lowestResImage);
        }

        private Double EstimateMeasurementTimeInSeconds(IDbConnection c,IDbTransaction t)
        {
            Int32? pixelsXrayed = null;
            Double? pixelSizeMicrons = null;
            Double? edsPixelSpacingMicrons = null;
            Double? totalHorizontalMicrons = null;
            Double? totalVerticalMicrons = null;
            Double? bseDwellTimeMicroseconds = null;
            Double? edsDwellTimeMilliseconds = null;
            
            String sql = String.Format( "SELECT PixelSizeMicrons,EdsPixelSpacingMicrons,TotalHorizontalMicrons,TotalVerticalMicrons,BseDwellTimeMicroseconds,EdsDwellTimeMilliseconds,PixelsXrayed from {0}", TileSetsTable);

            using (IDbCommand c2 = c.CreateCommand())
            {
                c2.Transaction = t;
                c2.CommandText = sql;
                using (IDataReader r = c2.ExecuteReader())
                {
                    // Every row is read and the last one wins; under the single-row check in Up
                    // there is exactly one.
                    while (r.Read())
                    {
                        pixelSizeMicrons = r.GetNullableDouble(0);
                        edsPixelSpacingMicrons = r.GetNullableDouble(1);
                        totalHorizontalMicrons = r.GetNullableDouble(2);
                        totalVerticalMicrons = r.GetNullableDouble(3);
                        bseDwellTimeMicroseconds = r.GetNullableDouble(4);
                        edsDwellTimeMilliseconds = r.GetNullableDouble(5);
                        pixelsXrayed = r.GetNullableInt32(6);
                    }
                }
            }
            
            if (!pixelSizeMicrons.HasValue || !edsPixelSpacingMicrons.HasValue || !totalHorizontalMicrons.HasValue || !totalVerticalMicrons.HasValue || !bseDwellTimeMicroseconds.HasValue || !edsDwellTimeMilliseconds.HasValue || !pixelsXrayed.HasValue)
            {
                return DefaultAcquisitionTimeForOldMeasurements; // We don't have the critical records to calculate a time.
            }

            // Dwell times converted to seconds: BSE dwell from microseconds, EDS dwell from
            // milliseconds.
            Double timePerBsePixelSeconds = bseDwellTimeMicroseconds.Value / 1000000.0;
            Double timePerEdsPixelSeconds = edsDwellTimeMilliseconds.Value / 1000.0;
            // BSE pixel count is scan area over pixel area, evaluated left to right; 1000 by 1000
            // microns at 2 microns per pixel gives 1000/2*1000/2 = 250000.
            Double bsePixelCount =Math.Round( totalHorizontalMicrons.Value / pixelSizeMicrons.Value * totalVerticalMicrons.Value / pixelSizeMicrons.Value);
            // A negative PixelsXrayed is replaced by a grid count at the EDS spacing; 1000 by 1000
            // microns at 10 microns gives 10000 points.
            if (pixelsXrayed.Value < 0)
            {
                pixelsXrayed = (Int32) Math.Round(totalHorizontalMicrons.Value / edsPixelSpacingMicrons.Value *
                    totalVerticalMicrons.Value / edsPixelSpacingMicrons.Value);
            }

            Double timeToAcquireBse = timePerBsePixelSeconds * bsePixelCount;

            // EDS time is doubled before the BSE time is added. With the figures above and dwells
            // of 4 µs and 10 ms, this gives 0.01*10000*2 + 0.000004*250000 = 200 + 1 = 201
            // seconds.
            return timePerEdsPixelSeconds * pixelsXrayed.Value * 2 + timeToAcquireBse;
        }

        private String GetDescription(IDbConnection c,IDbTransaction t)
        {
            String databaseFilename = c.GetMineralDatabaseFilenameFromDbConnection();
            // The Maps project lookup takes precedence; the description is then the friendly name
            // of the EDS layer whose Guid equals the tile set Id.
            if (FindMapsProjectFromDatabaseFilename(databaseFilename, out String mapsProject))
            {
                Guid tilesetGuid = GetTilesetGuid(c, t);
                return GetDescriptionFromMapsXmlFile(tilesetGuid, mapsProject);
            }

            if (FindQemscanExportFile( databaseFilename, out String qemscanFile))
            {
                return qemscanFile;
            }

            return "Unknown";
        }

        private Guid GetTilesetGuid(IDbConnection c, IDbTransaction t)
        {
            String sql = String.Format("SELECT Id from {0}", TileSetsTable);
            using (IDbCommand c2 = c.CreateCommand())
            {
                c2.Transaction = t;
                c2.CommandText = sql;
                using (IDataReader r = c2.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Returns the first row's Id; an empty table gives Guid.Empty, which
                        // matches no layer.
                        return r.GetGuid(0);
                    }
                }
            }
            return Guid.Empty;
        }

        private String GetDescriptionFromMapsXmlFile( Guid tilesetId, String mapsProjectFile)
        {
            var mapsProject = MapsProjectInfo.Create(mapsProjectFile);
            var edsLayers = mapsProject.GetEdsLayers().ToList();
            TileLayer firstMatchingLayer = edsLayers.FirstOrDefault(layer => layer.Guid == tilesetId);
            // Null when no EDS layer has the tile set's Guid, and that null is then written as the
            // description.
            return firstMatchingLayer?.FriendlyName;        
        }
        
        private Boolean FindQemscanExportFile(string databaseFilename, out String qemscanFile)
        {
            qemscanFile = "Unknown";
            return false;
        }
        
        private const string UUIDForSample = "726782a4-563b-40ed-9c4c-0365b69fdfbc"; 
        private Boolean FindMapsProjectFromDatabaseFilename(string databaseFilename, out String mapsProject)
        {
            // Expected layout is project/PluginData/UUIDForSample/folder/database file, with
            // MapsProject.xml in the project folder; any mismatch returns false and leaves the out
            // value as Unknown.
            mapsProject = "Unknown";
            FileInfo info = new FileInfo(databaseFilename);
            if (!info.Directory.Parent.Exists) return false;
            if (info.Directory.Parent.Name != UUIDForSample) return false;
            if (!info.Directory.Parent.Parent.Exists) return false;
            if (info.Directory.Parent.Parent.Name != "PluginData") return false;
            String possibleMapsProjectFilename =
                Path.Combine(info.Directory.Parent.Parent.Parent.FullName, "MapsProject.xml");
            if (!File.Exists(possibleMapsProjectFilename)) return false;
            mapsProject = possibleMapsProjectFilename;
            return true;
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
