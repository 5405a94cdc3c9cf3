using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
//X
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MigratorService.Interfaces;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Holds nothing per call besides the two injected services; each GetProjectInfo call opens and
    /// disposes its own connection.
    /// </summary>
    public class MeasurementMetadataAccessor : IMeasurementMetadataAccessor
    {
        /// <summary>
        /// Used only to open a raw read-only connection to the measurement database found under the
        /// given data folder.
        /// </summary>
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        /// <summary>
        /// Consulted once per GetProjectInfo call, after the project details are read, through its
        /// ThrowIfDataFromFutureVersion check.
        /// </summary>
        private readonly IMigratorService _migrationService;

        /// <summary>
        /// Stores both services as given; no null checks happen here, so a null argument surfaces
        /// only when GetProjectInfo first uses it.
        /// </summary>
        public MeasurementMetadataAccessor(IXRayDbContextFactoryFactory dbContextFactoryFactory, IMigratorService migrationService)
        {
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _migrationService = migrationService;
        }

        /// <summary>
        /// Returns a status and assigns both out parameters on every return path. A SQLiteException
        /// raised outside the helpers that trap their own errors maps to NoTilesetDetails with both
        /// outputs null. Other exceptions, such as InvalidOperationException from the version or
        /// sample type lookups reached through QueryProjectDetails, are not caught here and reach
        /// the caller.
        /// </summary>
        public ProjectSearchResult GetProjectInfo(string dataFolder, Guid tilesetGuid, bool reportingData, out ProjectSearchItem projectSearchItem, out Dictionary<Welteren.Report.Query.Common.ReportingTypes.SecondaryListId, string> secondaryListsFromProject)
        {
            try
            {
                // The connection is read-only and disposed when the using block ends, so every
                // helper below must finish inside this block.
                using (SQLiteConnection sqlConnection = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(dataFolder).ConnectRaw(DbConnectMode.ReadOnly))
                {
                    // Schema probing happens inside this call; it yields null when no tileset
                    // matches the guid, and a SQLiteException here skips straight to the outer
                    // catch.
                    ProjectSearchItem item = QueryProjectDetails(sqlConnection, tilesetGuid, reportingData);

                    // If this tileset is incompatible with the current version of the software do not allow it to be loaded.
                    // The error is not of a form that we are capable of detecting on the database switching below.
                    if (item != null && item.IncompatibleOldDatasetNotSuitedForExport)
                    {
                        // The rejected item is still handed back so the caller gets its details;
                        // only QueryProjectDetails31 sets this flag, copying reportingData into
                        // it.
                        projectSearchItem = item;
                        secondaryListsFromProject = null;
                        return ProjectSearchResult.ProjectContainsOldVersionDataIncompatibleWithCurrentVersion;
                    }

                    try
                    {
                        // Any InvalidDatasetException thrown from here to the end of this try, by
                        // this check or a later step, becomes ProjectNotSupported with both out
                        // parameters null.
                        _migrationService.ThrowIfDataFromFutureVersion(sqlConnection);

                        // Both checks run before the null test on the item, and each returns true
                        // when its query fails, so a schema lacking those tables reads as corrupt
                        // or missing SVG data.
                        bool containsInvalidGrainAssociationData = DoesThisDatabaseContainKnownInvalidGrainAssociationData(sqlConnection);
                        bool missingSvgData = DoesThisDatabaseHaveMissingSvgDataOnGrains(sqlConnection);

                        // ReadMetadata runs before the null check below, so it must cope with a
                        // null item; it dereferences the item only when a thumbnail row exists.
                        projectSearchItem = item;
                        ReadMetadata(sqlConnection, tilesetGuid, projectSearchItem);

                        // Always holds at least the default ungrouped entry, even when the
                        // secondary list table is absent, so it is non-null on the
                        // NoTilesetDetails return below too.
                        secondaryListsFromProject = ReadSecondaryLists(sqlConnection);

                        // Status precedence: a missing item beats corrupt grain associations,
                        // which beat missing SVG data. For example, a database with
                        // self-associated grains and no render paths reports
                        // ProjectContainsCorruptData.
                        if (item == null)
                            return ProjectSearchResult.NoTilesetDetails;

                        if (containsInvalidGrainAssociationData)
                            return ProjectSearchResult.ProjectContainsCorruptData;

                        if(missingSvgData)
                            return ProjectSearchResult.ProjectIsMissingSvgData;

                        return ProjectSearchResult.ProjectFound;
                    }
                    catch(InvalidDatasetException)
                    {
                        projectSearchItem = null;
                        secondaryListsFromProject = null;
                        return ProjectSearchResult.ProjectNotSupported;
                    }
                }
            }
            catch (SQLiteException)
            {
                // Reached for SQLite failures such as opening the file or the schema probes and
                // detail queries in QueryProjectDetails.
                projectSearchItem = null;
                secondaryListsFromProject = null;
                return ProjectSearchResult.NoTilesetDetails;
            }
        }

        /// <summary>
        /// Returns true when no GrainProperty row has a RenderPath, which includes an empty table;
        /// for example 0 such rows gives true and 12 gives false.
        /// </summary>
        private bool DoesThisDatabaseHaveMissingSvgDataOnGrains(SQLiteConnection dbConnection)
        {
            try
            {
                using (SQLiteCommand sqlCommand = dbConnection.CreateCommand())
                {
                    sqlCommand.CommandText = "SELECT COUNT(*) From GrainProperty gp where gp.RenderPath is not null";
                    // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long rather
                    // than int.
                    long svgPathCount = (long)sqlCommand.ExecuteScalar();

                    return svgPathCount == 0L;
                }
            }
            catch (SQLiteException)
            {
                // Support old tilest163
                return true;
            }
        }

        /// <summary>
        /// Builds a map from secondary list id to display name, seeded with the default ungrouped
        /// id and name so callers always get at least one entry.
        /// </summary>
        static private Dictionary<Welteren.Report.Query.Common.ReportingTypes.SecondaryListId, string> ReadSecondaryLists(IDbConnection sqlConnection)
        {
            Dictionary<Welteren.Report.Query.Common.ReportingTypes.SecondaryListId, string> ret = new Dictionary<Welteren.Report.Query.Common.ReportingTypes.SecondaryListId, string>();
            ret[Welteren.Report.Query.Common.ReportingTypes.SecondaryListId.DefaultIdForUngroupedSecondaryList] = Welteren.Report.Query.Common.ReportingTypes.SecondaryListId.DefaultNameForUngroupedSecondaryList;
            using (var command = sqlConnection.CreateCommand())
            {
                command.CommandText = "select Id,Displayname from ReportingSecondaryList";
                // The catch takes every exception, so a failure midway keeps the rows already read
                // plus the default entry.
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Wraps the raw guid from column 0 in the strongly typed id used as
                            // the dictionary key.
                            var id = Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedGuid<Welteren.Report.Query.Common.ReportingTypes.SecondaryListId>.Create(reader.GetGuid(0));
                            string displayName = reader.GetString(1);
                            // Indexer assignment, not Add, so a repeated id or a row reusing the
                            // default id overwrites the earlier name instead of throwing.
                            ret[id] = displayName;
                        }
                    }
                }
                catch (Exception)
                {
                    // Suppress exceptions opening old project formats that will not have a secondary list reporting table.
                    // The dictionary will be populated with the Default secondary listing id.
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when the main schema's sqlite_master has no object named TileSetIdLookup,
        /// which selects the QueryProjectDetails31 path; a count of 1 or more selects the
        /// lookup-based queries.
        /// </summary>
        private static bool IsProjectFromMapsMin31(IDbConnection dbConnection)
        {
            using (IDbCommand queryTileSetIdLUT = dbConnection.CreateCommand())
            {
                queryTileSetIdLUT.CommandText = "select count(*) from sqlite_master where name = 'TileSetIdLookup'";
                return (long)queryTileSetIdLUT.ExecuteScalar() == 0L;
            }
        }

        /// <summary>
        /// Returns true when TileSets has a LastModified column; GenerateSqlQuery then fills column
        /// 6 from LastModified instead of ClassifiedDate.
        /// </summary>
        private static bool IsProjectFromMapsMin321(IDbConnection dbConnection)
        {
            using (IDbCommand sqlQuery = dbConnection.CreateCommand())
            {
                sqlQuery.CommandText = "select count(*) from pragma_table_info('TileSets') where name = 'LastModified'";
                return (long)sqlQuery.ExecuteScalar() > 0L;
            }
        }

        /// <summary>
        /// Reads a tileset addressed directly by TileSets.Id. The reporting variant adds a count of
        /// ModalMinRecords reached through RegionsOfInterest; the other returns a constant 0 in
        /// that column.
        /// </summary>
        private static ProjectSearchItem QueryProjectDetails31(IDbConnection dbConnection, Guid tilesetGuid, bool reportingData)
        {
            // Both variants keep the same eight columns in the same order, which the reader
            // indexes 0 to 7 below depend on.
            string generateSqlQuery =
                 reportingData ?
                    @"SELECT ts.Id, ts.SemType, ts.BeamVoltageKeV, ts.XRayDetectorModel, ts.ClassifiedRecipeId, r.Name, ts.ClassifiedDate, count(modalmin.BseHistogramId) as modalMinRecordCount
                    FROM TileSets ts
                    LEFT OUTER JOIN Recipe r on r.ID = ts.classifiedRecipeId
                    LEFT OUTER JOIN RegionsOfInterest roi on ts.ID = roi.TilesetID
                    LEFT OUTER JOIN ModalMinRecords modalmin on roi.ID = modalmin.RegionOfInterestID
                    WHERE ts.Id = @tilesetId"
                   :
                    @"SELECT ts.Id, ts.SemType, ts.BeamVoltageKeV, ts.XRayDetectorModel, ts.ClassifiedRecipeId, r.Name, ts.ClassifiedDate, 0 as modalMinRecordCount
                    FROM TileSets ts
                    LEFT OUTER JOIN Recipe r on r.ID = ts.classifiedRecipeId
                    WHERE ts.Id = @tilesetId";

            using (IDbCommand sqlCommand = dbConnection.CreateCommand())
            {
                sqlCommand.CommandText = generateSqlQuery;
                sqlCommand.Parameters.Add(new SQLiteParameter("@tilesetId", DbType.Guid) { Value = tilesetGuid });

                using (IDataReader reader = sqlCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The reporting variant uses COUNT without GROUP BY, so SQLite returns one
                        // row even when no tileset matches, with ts.Id NULL; this check turns that
                        // row into null. The non-reporting variant returns no row and falls
                        // through to the final return null.
                        if (reader.IsDBNull(0))
                        {
                            return null;
                        }

                        // IncompatibleOldDatasetNotSuitedForExport mirrors reportingData here, so
                        // every reporting lookup that finds a tileset on this path is rejected by
                        // GetProjectInfo.
                        var ret = new ProjectSearchItem
                        {
                            IncompatibleOldDatasetNotSuitedForExport = reportingData,
                            TilesetId = reader.GetGuid(0),
                            SemType = reader.GetString(1),
                            BeamVoltage = reader.GetDouble(2),
                            XrayDetectorModel = reader.GetString(3),
                        };
                        if (!reader.IsDBNull(4))
                        {
                            ret.ClassifiedRecipeId = new RecipeId(new MetadataGuidSource(reader.GetGuid(4)));
                        }
                        if (!reader.IsDBNull(5))
                        {
                            ret.RecipeName = reader.GetString(5);
                        }
                        if (!reader.IsDBNull(6))
                        {
                            ret.LastModified = reader.GetDateTime(6);
                        }
                        if (!reader.IsDBNull(7))
                        {
                            ret.ModalMinRecordCount = reader.GetInt32(7);
                        }

                        // The query selects no measurement date, survey, sample, replicate, size
                        // fraction or description, so they get fixed placeholders:
                        // DateTime.MinValue and empty strings. MeasurementMode and
                        // IncludeEdgeParticles are left at their defaults.
                        ret.MeasurementDate = DateTime.MinValue;
                        ret.Survey = ret.Sample = ret.Replicate = ret.SizeFraction = string.Empty;
                        ret.Description = string.Empty;
                        // The pattern matches only when the nullable result has a value, so
                        // SampleType keeps its default when the version check returns null.
                        if (TryGetTileSetSampleType(dbConnection, tilesetGuid) is SampleType sampleType)
                            ret.SampleType = sampleType;

                        return ret;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null without touching TileSets.SampleType when the newest VersionInfo version is
        /// below the constant; a version equal to or above it queries the column. An empty
        /// VersionInfo table throws InvalidOperationException.
        /// </summary>
        private static SampleType? TryGetTileSetSampleType(IDbConnection db, Guid id)
        {
            const long firstVersionWithSampleTypeField = 202406141523L;
            if (GetVersionTimestamp(db) < firstVersionWithSampleTypeField)
                return null;
            return GetTileSetSampleType(db, id);
        }

        /// <summary>
        /// Parses the stored SampleType text into the enum through Enum.Parse, which throws when
        /// the text matches no member; no matching tileset row ends in InvalidOperationException.
        /// </summary>
        public static SampleType GetTileSetSampleType(IDbConnection db, Guid id)
        {
            using (IDbCommand typeQuery = db.CreateCommand())
            {
                typeQuery.CommandText = "SELECT ts.SampleType FROM TileSets ts WHERE ts.Id = @tilesetId";
                typeQuery.Parameters.Add(new SQLiteParameter("@tilesetId", DbType.Guid) { Value = id });
                using (IDataReader reader = typeQuery.ExecuteReader())
                {
                    if (reader.Read())
                        return (SampleType)Enum.Parse(typeof(SampleType), reader.GetString(0));
                }
            }
            throw new InvalidOperationException("Failed to get tile set sample type.");
        }

        /// <summary>
        /// Reads only the newest VersionInfo row; throws if the table is empty.
        /// </summary>
        private static long GetVersionTimestamp(IDbConnection db)
        {
            using (IDbCommand typeQuery = db.CreateCommand())
            {
                // Sorting descending with LIMIT 1 returns the largest Version regardless of row
                // order; for example stored versions 100, 300 and 200 yield 300.
                typeQuery.CommandText = "SELECT vi.Version FROM VersionInfo vi ORDER BY vi.Version DESC LIMIT 1";
                using (IDataReader reader = typeQuery.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt64(0);
                }
            }
            throw new InvalidOperationException("Failed to get version timestamp.");
        }

        /// <summary>
        /// Dispatches on the presence of TileSetIdLookup: absent uses the direct TileSets.Id query,
        /// present uses the queries that match the guid against ExternalId.
        /// </summary>
        private ProjectSearchItem QueryProjectDetails(IDbConnection dbConnection, Guid tilesetGuid, bool reportingData)
        {
            if (IsProjectFromMapsMin31(dbConnection))
            {
                return QueryProjectDetails31(dbConnection, tilesetGuid, reportingData);
            }
            else
            {
                return QueryProjectDetails314OrOlder(dbConnection, tilesetGuid, reportingData);
            }
        }

        /// <summary>
        /// Looks the tileset up through TileSetIdLookup, so tilesetGuid is matched against
        /// ExternalId and column 0 returns that external id rather than the internal TileSets.Id.
        /// IncompatibleOldDatasetNotSuitedForExport is never set on this path.
        /// </summary>
        private static ProjectSearchItem QueryProjectDetails314OrOlder(IDbConnection dbConnection, Guid tilesetGuid, bool reportingData)
        {
            // This query is super weird, because two different MINDB databases are available at the same time.  The first is the contained in the
            // Measurement.mindb file.  It has the TileSets, Grains, etc for a measurement.  It also has the metadata fields that we are querying.
            // The other db is the XrayRecipeExplorer.mindb file.  It is open as an attached database as part of the measurment db.  That brings in
            // the TileSetIdLookup, RecipeExperiments, Datasets, Recipe and other tables.
            string generateSqlQuery = GenerateSqlQuery(reportingData, dbConnection);

            using (IDbCommand sqlCommand = dbConnection.CreateCommand())
            {
                sqlCommand.CommandText = generateSqlQuery;
                sqlCommand.Parameters.Add(new SQLiteParameter("@tilesetId", DbType.Guid) { Value = tilesetGuid });

                ProjectSearchItem resultItem = null;

                using (IDataReader reader = sqlCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // As with the aggregate query in QueryProjectDetails31, the reporting
                        // variant returns a row even without a match, and a NULL external id in it
                        // means not found.
                        if (reader.IsDBNull(0))
                        {
                            return null;
                        }

                        resultItem = new ProjectSearchItem
                        {
                            TilesetId = reader.GetGuid(0),
                            SemType = reader.GetString(1),
                            BeamVoltage = reader.GetDouble(2),
                            XrayDetectorModel = reader.GetString(3),
                        };
                        if (!reader.IsDBNull(4))
                        {
                            resultItem.ClassifiedRecipeId = new RecipeId(new MetadataGuidSource(reader.GetGuid(4)));
                        }
                        if (!reader.IsDBNull(5))
                        {
                            resultItem.RecipeName = reader.GetString(5);
                        }
                        if (!reader.IsDBNull(6))
                        {
                            resultItem.LastModified = reader.GetDateTime(6);
                        }
                        if (!reader.IsDBNull(7))
                        {
                            resultItem.ModalMinRecordCount = reader.GetInt32(7);
                        }
                        if (!reader.IsDBNull(8))
                        {
                            resultItem.MeasurementDate = reader.GetDateTime(8);
                        }
                        if (!reader.IsDBNull(9))
                        {
                            resultItem.Survey = reader.GetString(9);
                        }
                        if (!reader.IsDBNull(10))
                        {
                            resultItem.Sample = reader.GetString(10);
                        }
                        if (!reader.IsDBNull(11))
                        {
                            resultItem.SizeFraction = reader.GetString(11);
                        }
                        if (!reader.IsDBNull(12))
                        {
                            resultItem.Replicate = reader.GetString(12);
                        }
                        // Column 13, ts.Id, is selected but not read; indexes 14 and 15 are
                        // MeasurementMode and Description.
                        if (!reader.IsDBNull(14))
                        {
                            resultItem.MeasurementMode = reader.GetString(14);
                        }
                        if (!reader.IsDBNull(15))
                        {
                            resultItem.Description = reader.GetString(15);
                        }
                    }
                }

                // Reached only after a row with a non-null external id was read; the first reader
                // has already been disposed before the command text is replaced.
                if (resultItem != null)
                {
                    // Try to read the SkipEdgeParticles property.  This will throw, as it will cause an error
                    // on 3.14.5 or older.  It was not added as part of the default update for 3.16 because there
                    // are several ways to import new measurements and we would have to adjust all of them.
                    // Skipping it for now because an exception here would cause this method to fail entirely.
                    sqlCommand.CommandText = @"SELECT ts.SkipEdgeParticles
                        FROM TileSets ts
                        LEFT OUTER JOIN TileSetIdLookup tsLUT on tsLUT.TileSet_Id = ts.Id
                        WHERE tsLUT.ExternalId = @tilesetId";
                    // The command is reused, so the old parameter is cleared before the same name
                    // is added again, leaving exactly one @tilesetId binding.
                    sqlCommand.Parameters.Clear();
                    sqlCommand.Parameters.Add(new SQLiteParameter("@tilesetId", DbType.Guid) { Value = tilesetGuid });

                    // IncludeEdgeParticles ends up false only when SkipEdgeParticles is stored as
                    // true. A NULL value, no matching row or a SQLiteException such as a missing
                    // column all leave it true; stored 1 gives false, stored 0 gives true.
                    bool skipEdgeParticles = true;
                    try
                    {
                        using (IDataReader reader = sqlCommand.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if(reader.IsDBNull(0))
                                {
                                    skipEdgeParticles = true;
                                }
                                else
                                {
                                    // The stored flag is inverted here, so from this point the
                                    // local holds the include value assigned below.
                                    skipEdgeParticles = !reader.GetBoolean(0);
                                }
                            }
                        }
                    }
                    catch (SQLiteException)
                    {
                        skipEdgeParticles = true;
                    }

                    resultItem.IncludeEdgeParticles = skipEdgeParticles;

                    return resultItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses among four query texts on two axes: whether TileSets has LastModified, else
        /// ClassifiedDate fills column 6, and whether reportingData adds a ModalMinRecords count
        /// joined on TileSetId, else a constant 0. All four return the same sixteen columns in the
        /// same order, which QueryProjectDetails314OrOlder reads by index.
        /// </summary>
        private static string GenerateSqlQuery(bool reportingData, IDbConnection dbConnection)
        {
            string generateSqlQuery;
            if (IsProjectFromMapsMin321(dbConnection))
            {
                // The reporting text uses escaped line breaks while the other is verbatim; SQLite
                // treats both as ordinary whitespace.
                generateSqlQuery =
                    reportingData ?
                        "SELECT tsLUT.ExternalId, ts.SemType, ts.BeamVoltageKeV, ts.XRayDetectorModel, ts.ClassifiedRecipeId, r.Name, ts.LastModified, count(modalmin.BseHistogramId)as modalMinRecordCount, ts.MeasurementStartTime, ts.Survey, ts.Sample, ts.SizeFraction, ts.Replicate, ts.Id, ts.MeasurementMode, ts.Description\r\n                    FROM TileSets ts\r\n                    LEFT OUTER JOIN Recipe r on r.ID = ts.classifiedRecipeId\r\n                    LEFT OUTER JOIN ModalMinRecords modalmin on ts.Id = modalmin.TileSetId\r\n                    LEFT OUTER JOIN TileSetIdLookup tsLUT on tsLUT.TileSet_Id = ts.Id\r\n                    WHERE tsLUT.ExternalId = @tilesetId"
                        :
                        @"SELECT tsLUT.ExternalId, ts.SemType, ts.BeamVoltageKeV, ts.XRayDetectorModel, ts.ClassifiedRecipeId, r.Name, ts.LastModified, 0 as modalMinRecordCount, ts.MeasurementStartTime, ts.Survey, ts.Sample, ts.SizeFraction, ts.Replicate, ts.Id, ts.MeasurementMode, ts.Description
                    FROM TileSets ts
                    LEFT OUTER JOIN Recipe r on r.ID = ts.classifiedRecipeId
                    LEFT OUTER JOIN TileSetIdLookup tsLUT on tsLUT.TileSet_Id = ts.Id
                    WHERE tsLUT.ExternalId = @tilesetId";
            }
            else
            {
                // Same shapes as above with ClassifiedDate in column 6, for databases whose
                // TileSets table has no LastModified column.
                generateSqlQuery =
                    reportingData ?
                        "SELECT tsLUT.ExternalId, ts.SemType, ts.BeamVoltageKeV, ts.XRayDetectorModel, ts.ClassifiedRecipeId, r.Name, ts.ClassifiedDate, count(modalmin.BseHistogramId)as modalMinRecordCount, ts.MeasurementStartTime, ts.Survey, ts.Sample, ts.SizeFraction, ts.Replicate, ts.Id, ts.MeasurementMode, ts.Description\r\n                    FROM TileSets ts\r\n                    LEFT OUTER JOIN Recipe r on r.ID = ts.classifiedRecipeId\r\n                    LEFT OUTER JOIN ModalMinRecords modalmin on ts.Id = modalmin.TileSetId\r\n                    LEFT OUTER JOIN TileSetIdLookup tsLUT on tsLUT.TileSet_Id = ts.Id\r\n                    WHERE tsLUT.ExternalId = @tilesetId"
                        :
                        @"SELECT tsLUT.ExternalId, ts.SemType, ts.BeamVoltageKeV, ts.XRayDetectorModel, ts.ClassifiedRecipeId, r.Name, ts.ClassifiedDate, 0 as modalMinRecordCount, ts.MeasurementStartTime, ts.Survey, ts.Sample, ts.SizeFraction, ts.Replicate, ts.Id, ts.MeasurementMode, ts.Description
                    FROM TileSets ts
                    LEFT OUTER JOIN Recipe r on r.ID = ts.classifiedRecipeId
                    LEFT OUTER JOIN TileSetIdLookup tsLUT on tsLUT.TileSet_Id = ts.Id
                    WHERE tsLUT.ExternalId = @tilesetId";
            }

            return generateSqlQuery;
        }

        /// <summary>
        /// Returns true when any GrainAssociations row links a grain to itself; for example three
        /// such rows give a count of 3 and true.
        /// </summary>
        private static bool DoesThisDatabaseContainKnownInvalidGrainAssociationData(IDbConnection dbConnection)
        {
            try
            {
                using (IDbCommand sqlCommand = dbConnection.CreateCommand())
                {
                    sqlCommand.CommandText = "SELECT COUNT(*) FROM GrainAssociations ga WHERE ga.GrainId = ga.AssociatedGrainId;";

                    long recordsToDeleteCount = (long)sqlCommand.ExecuteScalar();

                    return recordsToDeleteCount > 0L;
                }
            }
            catch (SQLiteException)
            {
                // Support old tileset163 to 175? projects by assuming corrupt data exists since we can't tell if it does.
                return true;
            }
        }

        /// <summary>
        /// Loads the thumbnail blob for the tileset whose external id is tilesetGuid, mapped
        /// through TileSetIdLookup to TilesetMetadata.ID. Only the first row is read, and a NULL
        /// thumbnail leaves ThumbnailImageData untouched.
        /// </summary>
        public void ReadMetadata(SQLiteConnection sqlConnection, Guid tilesetGuid, ProjectSearchItem item)
        {
            // A SQLiteException, for example from a missing table, clears the thumbnail; a null
            // item is tolerated on that path and when no row or a NULL thumbnail is found.
            try
            {
                SQLiteCommand command = new SQLiteCommand(
                    @"SELECT metadata.Thumbnail, tsLUT.TileSet_Id FROM TilesetMetadata metadata LEFT OUTER JOIN TileSetIdLookup tsLUT on tsLUT.ExternalId = @tilesetId WHERE metadata.ID = tsLUT.TileSet_Id",
                    sqlConnection);
                command.Parameters.Add("tilesetId", DbType.Guid).Value = tilesetGuid;

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // Read thumbnail into byte array property
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            item.ThumbnailImageData = GetBytes(reader, 0);
                        }
                    }
                }
            }
            catch (SQLiteException)
            {
                // Tilesets and their thumbnails do not get upgraded via our database upgrade sequence. The UI should gracefully cover for all the various tileset versions and missing data within.
                if (item != null)
                    item.ThumbnailImageData = null;
            }
        }

        /// <summary>
        /// Copies a blob column into a byte array in 2 KiB pieces, advancing the field offset by
        /// each read until GetBytes returns 0. For example a 5000-byte thumbnail is read as 2048,
        /// 2048 and 904 bytes, then 0, giving a 5000-byte array; an empty blob gives an empty
        /// array.
        /// </summary>
        private static byte[] GetBytes(SQLiteDataReader reader, int column)
        {
            const int chunkSize = 2 * 1024;
            byte[] buffer = new byte[chunkSize];
            long bytesRead;
            long fieldOffset = 0;

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                while ((bytesRead = reader.GetBytes(column, fieldOffset, buffer, 0, buffer.Length)) > 0)
                {
                    // Writes only the bytes actually copied, since the last chunk is usually
                    // shorter than the buffer.
                    stream.Write(buffer, 0, (int)bytesRead);
                    fieldOffset += bytesRead;
                }
                return stream.ToArray();
            }
        }
    }
}
