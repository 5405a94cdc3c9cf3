using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class RawSql
    {
        public const string DeletePixelClassificationsLookupForTileset = @"WITH temp (Id) AS
(SELECT pc.Id
FROM PixelClassifications pc
INNER JOIN MeasuredPoints mp ON pc.Id = mp.Id
WHERE mp.TileSetId = @TileSetId)
DELETE FROM PixelClassificationSpatialLookup
WHERE MeasuredPoint_Id in (select Id from temp);";

        /// <summary>
        /// Uses the same id selection as the lookup delete but removes the pixel classifications
        /// themselves, so it runs second.
        /// </summary>
        public const string DeletePixelClassificationsForTileset = @"WITH temp (Id) AS
(SELECT pc.Id
FROM PixelClassifications pc
INNER JOIN MeasuredPoints mp ON pc.Id = mp.Id
WHERE mp.TileSetId = @TileSetId)
DELETE FROM PixelClassifications
WHERE Id in (select Id from temp);";

        /// <summary>
        /// This statement, like every DELETE here without a WHERE clause, empties the whole named
        /// table.
        /// </summary>
        public const string DeleteTilesetMetadata = "DELETE FROM TilesetMetadata";

        //Compositional Ranges
        public const string DeleteAllCompositionalRangeDeportment = "DELETE FROM CompositionalRangeDeportment";
        public const string DeleteAllCompositionalRangeAssay = "DELETE FROM CompositionalRangeAssay";
        public const string DeleteAllSumSpectra = "DELETE FROM SumSpectrumMetadata";

        //Particle Classification
        public const string DeleteAllPixelClassifications = "DELETE FROM PixelClassifications";
        public const string DeleteAllPixelClassificationsLookup = "DELETE FROM PixelClassificationSpatialLookup";
        public const string DeleteAllGrains = "DELETE FROM Grains";
        public const string DeleteAllGrainModalMinRecords = "DELETE FROM ModalMinRecords";
        public static string DeleteAllGrainProperties => "DELETE FROM GrainProperty";
        public static string DeleteSecondaryLists => "DELETE FROM ReportingSecondaryList";
        public static string DeleteReportingGroupEntries => "DELETE FROM ReportingGroupEntry";
        public static string DeleteReportingGroups => "DELETE FROM ReportingGroup";
        public static string DeleteAllGrainAssociations => "DELETE FROM GrainAssociations";
        public static string DeleteAllReportingGroupEntries => "DELETE FROM ReportingGroupEntry";
        public static string DeleteAllReportingGroups => "DELETE FROM ReportingGroup";
        public const string DeleteAllParticleProperties = "DELETE FROM ParticleProperty";
        public const string DeleteAllParticleFragments = "DELETE FROM ParticleFragments";
        public const string DeleteAllParticles = "DELETE FROM Particles";

        /// <summary>
        /// SQLite ignores a foreign_keys change made while a transaction is open, so these two must
        /// run outside one.
        /// </summary>
        public static string DisableForeignKeyConstraintForSqlite => "PRAGMA foreign_keys = OFF";
        public static string EnableForeignKeyConstraintForSqlite => "PRAGMA foreign_keys = ON";
        /// <summary>
        /// On an existing database, an auto_vacuum change only takes effect after a VACUUM.
        /// </summary>
        public static string DisableSqliteAutoVacuum => "PRAGMA auto_vacuum = NONE";

        /// <summary>
        /// Each of the three sqlite_master queries returns one name column, with one row per table,
        /// view or index.
        /// </summary>
        public const string FindAllTableNames = "select name from sqlite_master where type='table'";
        public const string FindAllViews = "SELECT name FROM sqlite_master WHERE type='view'";
        public const string FindAllIndexes = "SELECT name FROM sqlite_master where type='index'";

        // Modal Mineralogy
        public static string DeleteAllParticleMineralProperties = "DELETE FROM ParticleMineralProperty";
        /// <summary>
        /// This property is expression-bodied, so it returns exactly the text of
        /// DeleteAllGrainModalMinRecords.
        /// </summary>
        public static string DeleteModalMinRecords => DeleteAllGrainModalMinRecords;
        public static string DeleteRegionsOfInterest => "DELETE FROM RegionsOfInterest";
        public static string DeleteModalMinRoiRecords => "DELETE FROM ModalMinRoiRecords";
        public static string DeleteParticleCompositionProperty => "DELETE FROM ParticleCompositionProperty";

        // Reference Database
        public static string DeleteFromSolidSolutionCompositionalRangeDefinition => "DELETE FROM SolidSolutionCompositionalRangeDefinition";
        public static string DeleteFromSolidSolution => "DELETE FROM SolidSolution";
        public static string DeleteFromSolidSolutionCompositionalRange => "DELETE FROM SolidSolutionCompositionalRange";
        public static string DeleteFromSolidSolutionMinerals => "DELETE FROM SolidSolutionMinerals";
        public static string DeleteFRomMinerals => "DELETE FROM Mineral";
        public static string DeleteFRomMineralProperty => "DELETE FROM MineralProperty";
        public static string DeleteFRomMineralReferenceSpectra => "DELETE FROM MineralReferenceSpectra";
        public static string DeleteFromMineralComponent => "DELETE FROM MineralComponent";
        public static string DeleteFromMineralCategories => "DELETE FROM MineralCategories";
        public static string DeleteFromRuleSet => "DELETE FROM RuleSet";
        public static string DeleteFromRecipe => "DELETE FROM Recipe";
        public static string DeleteFromCategory => "DELETE FROM Category";
        public static string DeleteFromPalette => "DELETE FROM Palette";

        /// <summary>
        /// WAL mode persists in the database file once set, while DELETE switches back to the
        /// rollback journal.
        /// </summary>
        public static string EnableWriteAheadLog => "PRAGMA journal_mode = WAL";
        public static string EnableDeleteJournal => "PRAGMA journal_mode = DELETE";
        /// <summary>
        /// With NORMAL, SQLite syncs to disk less often than with FULL.
        /// </summary>
        public static string UseSynchronousDatabaseCommit => "PRAGMA synchronous = NORMAL";
        /// <summary>
        /// On an existing database a new page_size is applied only when VACUUM rebuilds it, and not
        /// while the database is in WAL mode.
        /// </summary>
        public static string PageSize64k => "PRAGMA page_size = 65536";

        /// <summary>
        /// Keeps only the BSE histogram rows. If no descriptor is named 'BSE', the subquery yields
        /// NULL, the &lt;&gt; comparison is never true and nothing is deleted. If several
        /// descriptors have that name, SQLite compares against the first row the subquery returns.
        /// </summary>
        public static string DeleteTileSetsResultsExceptBseHistogram => "DELETE FROM TilesetResults WHERE PropertyDescriptor_Id <> (SELECT Id FROM PropertyDescriptor WHERE Name = 'BSE')";

        /// <summary>
        /// The table or index name goes into the text unquoted, so it must be a plain identifier.
        /// </summary>
        public static string DeleteTableContents(string table) => $"DELETE FROM {table}";
        public static string RebuildIndex(string indexName) => $"REINDEX {indexName}";
        public static string CompactDatabase => "VACUUM";

        /// <summary>
        /// The order matters: the page size is set first so that the following VACUUM rebuilds the
        /// file with 64 KiB pages, and then the journal returns to DELETE mode. A new array is
        /// built on each access.
        /// </summary>
        public static IReadOnlyCollection<string> CompactDatabaseCommands => new string[] {PageSize64k, CompactDatabase, EnableDeleteJournal};
        
        /// <summary>
        /// Fills MeasuredPointSpatialLookup for one tile set. GROUP BY over the tile and position
        /// columns gives one row per distinct tile and position, and MeasuredPoint_Id comes from
        /// one of the rows in that group. FindUnclassifiedPoints inner-joins this lookup, so it
        /// finds nothing for a tile set until this has run.
        /// </summary>
        public static string GenerateMeasuredPointIndex(Guid tilesetId)
        {
            // The X'..' literal matches only if TileSetId holds the 16 bytes in Guid.ToByteArray
            // order, where the first three groups are little-endian.
            var tilesetGuidString = ByteArrayToString(tilesetId.ToByteArray());
            return $"INSERT INTO MeasuredPointSpatialLookup (TileSetId, TileX, TileY, PositionX, PositionY, MeasuredPoint_Id) SELECT TileSetId, TileX, TileY, PositionX, PositionY, Id FROM MeasuredPoints WHERE TileSetId = X'{tilesetGuidString}' GROUP BY TileSetId, TileX, TileY, PositionX, PositionY;";
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte in array order, so { 0x0A, 0xFF } gives "0aff".
        /// A null array throws at ba.Length.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            var hex = new StringBuilder(ba.Length * 2);
            foreach (var b in ba)
                hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }

        public static string DeleteAllMeasuredPoints => "DELETE FROM MeasuredPoints";
        public static string DeleteAllMeasuredPointSpatialLookup => "DELETE FROM MeasuredPointSpatialLookup";

        public static string DeleteAllElementalClassification => "DELETE FROM ElementalClassificationRecords";
        /// <summary>
        /// Element histograms are the tile set result rows that carry an atomic number.
        /// </summary>
        public static string DeletaAllElementHistograms => "DELETE FROM TilesetResults WHERE AtomicNumber IS NOT NULL";
        public static string DeleteParticleFragmentPorosity => "DELETE FROM ParticleFragmentPorosity";

        /// <summary>
        /// IF NOT EXISTS and IF EXISTS let these index statements run repeatedly without error.
        /// </summary>
        public static string CreateMeasuredPointParticleLookupIndex => "CREATE INDEX IF NOT EXISTS MeasuredPointParticleLookupParticleIndex ON MeasuredPointParticleLookup (Particle_Id)";
        public static string DropMeasuredPointParticleLookupIndex => "DROP INDEX IF EXISTS MeasuredPointParticleLookupParticleIndex";

        /// <summary>
        /// The spatial lookup is rebuilt from the classified pixels (one row per global position of the measured point's tile set).
        /// </summary>
        public static string RebuildPixelClassificationSpatialLookup => @"DELETE FROM PixelClassificationSpatialLookup;
INSERT OR REPLACE INTO PixelClassificationSpatialLookup (TileSetId, GlobalPositionX, GlobalPositionY, MeasuredPoint_Id)
SELECT mp.TileSetId, pc.GlobalPositionX, pc.GlobalPositionY, pc.Id FROM PixelClassifications pc JOIN MeasuredPoints mp ON mp.Id = pc.Id";
        /// <summary>
        /// The index keys follow the lookup's columns in order: tile set first, then global X and
        /// Y.
        /// </summary>
        public static string CreatePixelClassificationSpatialLookupIndex => "CREATE INDEX IF NOT EXISTS PixelClassificationSpatialLookupIndex ON PixelClassificationSpatialLookup (TileSetId, GlobalPositionX, GlobalPositionY)";

        /// <summary>
        /// The bounds of all classified pixels' represented regions.
        /// </summary>
        public static string CreatePixelClassificationBoundsTable => "CREATE TABLE IF NOT EXISTS PixelClassificationBounds (MinX INTEGER, MinY INTEGER, MaxX INTEGER, MaxY INTEGER)";
        /// <summary>
        /// Requires CreatePixelClassificationBoundsTable to have run. The table is emptied and then
        /// gets exactly one row. With no pixel classifications, MIN and MAX yield NULL, so that row
        /// holds four NULLs.
        /// </summary>
        public static string PopulatePixelClassificationBounds => @"DELETE FROM PixelClassificationBounds;
INSERT INTO PixelClassificationBounds (MinX, MinY, MaxX, MaxY)
SELECT MIN(GlobalRepresentedRegionBounds_MinX), MIN(GlobalRepresentedRegionBounds_MinY), MAX(GlobalRepresentedRegionBounds_MaxX), MAX(GlobalRepresentedRegionBounds_MaxY) FROM PixelClassifications";

        /// <summary>
        /// Returns one row per particle and mineral from ParticleLiberation, joined to the tile set
        /// description, the mineral density and the particle's pixel area and perimeter. The inner
        /// joins drop rows whose mineral has no SumSpectrumMetadata or whose particle has no
        /// ParticleProperty.
        /// </summary>
        public static string ParticleLiberation => @"SELECT pl.TilesetId, ts.Description, pl.ParticleId, pl.MineralId, pl.MineralName, pl.LiberationArea, pl.ParticleWeight, ssm.Density AS MineralDensity, pp.PixelArea AS ParticleArea, pp.PerimeterLength AS ParticlePerimeter
FROM ParticleLiberation pl
JOIN TileSets ts ON ts.Id = pl.TilesetId
JOIN SumSpectrumMetadata ssm on pl.MineralId = ssm.CompositionalRangeId
JOIN ParticleProperty pp on pp.Id = pl.ParticleId
ORDER BY TilesetId, ParticleId, MineralId, LiberationArea";

        /// <summary>
        /// Works like ParticleLiberation but also returns the liberation perimeter and
        /// ParticleLiberation's own particle area. It names the pixel area
        /// ParticleAreaIncludingVoids and lists the largest particles of each tile set first.
        /// </summary>
        public static string ParticleLiberationReplacement => @"SELECT pl.TilesetId, ts.Description, pl.ParticleId, pl.MineralId, pl.MineralName, pl.LiberationArea, pl.LiberationPerimeter, pl.ParticleWeight, ssm.Density AS MineralDensity, pp.PixelArea AS ParticleAreaIncludingVoids, pp.PerimeterLength AS ParticlePerimeter, pl.ParticleArea, pl.ParticleWeight
FROM ParticleLiberation pl
JOIN TileSets ts ON ts.Id = pl.TilesetId
JOIN SumSpectrumMetadata ssm on pl.MineralId = ssm.CompositionalRangeId
JOIN ParticleProperty pp on pp.Id = pl.ParticleId
ORDER BY TilesetId, ParticleAreaIncludingVoids DESC, ParticleId, MineralId";

        /// <summary>
        /// Lists, for each particle, the minerals whose cumulative liberation area exceeds one
        /// minus the locking threshold, together with each mineral's weight in that particle.
        /// </summary>
        public static string ParticleLocking(double lockingThreshold)
        {
            // The bounds 0 and 1 themselves are accepted, and a threshold of 1 gives a cut-off of
            // 0.
            if (lockingThreshold < 0 || lockingThreshold > 1)
                throw new ArgumentOutOfRangeException(
                    "The locking threshold must reside between 0-1 (inclusive), and typically would be something like 0.9");

            // For example, a threshold of 0.75 gives a cut-off of 0.25, and a threshold of 0 gives
            // 1.
            var liberatedMineralLockingThreshold = 1.0 - lockingThreshold;

            // The subquery sums grain pixel area per tile set, particle and mineral and multiplies
            // the sum by that tile set's mineral density to give MineralWeight. For example,
            // grains of 120 and 80 pixels at density 2.5 give an area of 200 and a weight of 500.
            // The invariant culture keeps a '.' decimal separator in the cut-off under any current
            // culture.
            return $@"SELECT pl.TileSetId, pl.ParticleId, MineralId, MineralName, pmw.MineralWeight FROM ParticleLiberation pl
JOIN
(
SELECT p.TilesetId, g.ParticleId, g.CompositionalRangeId, Sum(gp.PixelArea) AS MineralArea, meta.Density, Sum(gp.PixelArea) * meta.Density AS MineralWeight FROM Grains g
JOIN Particles p ON g.ParticleId = p.Id
JOIN GrainProperty gp ON gp.Id = g.Id
JOIN SumSpectrumMetadata meta ON meta.Tileset_Id = p.TilesetId AND meta.CompositionalRangeId = g.CompositionalRangeId
GROUP BY p.TilesetId, g.ParticleId, g.CompositionalRangeId
) pmw ON pl.ParticleId = pmw.ParticleId AND pl.MineralId = pmw.CompositionalRangeId
WHERE LiberationAreaCumulative > {liberatedMineralLockingThreshold.ToString(CultureInfo.InvariantCulture)}
ORDER BY pl.TileSetId, pl.ParticleId";
        }

        /// <summary>
        /// Returns the tile and represented-region bounds of the tile set's measured points whose
        /// dominant compositional range is the Unclassified range. Both Guids are embedded as hex
        /// blob literals, as in GenerateMeasuredPointIndex.
        /// </summary>
        public static string FindUnclassifiedPoints(Guid tilesetId)
        {
            return $@"SELECT mpsl.TileX,
                         mpsl.TileY,
                         mp.RepresentedRegionBounds_MinX,
                         mp.RepresentedRegionBounds_MaxX,
                         mp.RepresentedRegionBounds_MinY,
                         mp.RepresentedRegionBounds_MaxY
                  FROM MeasuredPointSpatialLookup mpsl
                  INNER JOIN PixelClassifications pc ON mpsl.MeasuredPoint_Id = pc.Id
                  INNER JOIN MeasuredPoints mp ON mp.Id = mpsl.MeasuredPoint_Id
                  WHERE mpsl.TileSetId = X'{ByteArrayToString(tilesetId.ToByteArray())}'
                  AND pc.DominantCompositionalRangeId = X'{ByteArrayToString(Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange.Id.ToByteArray())}';";
        }

        /// <summary>
        /// Each count query returns a single number, and a non-zero result means some reference
        /// spectra lack that value.
        /// </summary>
        public static string CountReferenceMineralSpectraWithNullLivetime => "SELECT COUNT(Id) From MineralReferenceSpectra WHERE LiveTime is NULL";
        public static string CountMineralsWithoutMnFwhm => "SELECT COUNT(id) From MineralReferenceSpectra ms WHERE ms.MnFWHMKv is NULL";

        public static string CountElementsWithoutMnFwhm => "SELECT COUNT(id) From ElementReferenceSpectra es WHERE es.MnFWHMKv is NULL";

        /// <summary>
        /// Sums MinParticleWeight per reporting group of the secondary list with the given display
        /// name. The list is joined without an ON clause, which SQLite treats as a cross join
        /// narrowed by the WHERE and the group join. Single quotes in the name are doubled so it
        /// stays one SQL literal: Ore's becomes 'Ore''s'.
        /// </summary>
        public static string ModalMineralogyWithGrouping(string secondaryListGroupName) => $@"SELECT TileSetId, sl.DisplayName as SecondaryList, rg.DisplayName as ReportingGroup, rg.Colour as GroupColour, Sum(MinParticleWeight) AS MineralWeight FROM ColorModalParticleMass modalmass
JOIN ReportingSecondaryList sl
JOIN ReportingGroup rg ON rg.ReportingSecondaryListId = sl.Id
JOIN ReportingGroupEntry groupentry ON groupentry.ReportingGroupId = rg.Id AND groupEntry.SolidSolutionCompositionalRangeId = modalmass.MineralId
WHERE sl.DisplayName= '{secondaryListGroupName?.Replace("'", "''")}'
GROUP BY rg.Id ORDER BY ReportingGroup";

        /// <summary>
        /// Uses the same grouping, split by survey, sample and size fraction, and multiplies each
        /// group's summed weight by the tile set's SizeFractionWeight.
        /// </summary>
        public static string ModalMineralogyBySizeFractionWithGrouping(string secondaryListGroupName) => $@"SELECT Survey, Sample, SizeFraction, sl.DisplayName as SecondaryList, rg.DisplayName as ReportingGroup, rg.Colour as GroupColour, Sum(MinParticleWeight) * ts.SizeFractionWeight AS MineralWeight FROM ColorModalParticleMass modalmass
JOIN TileSets ts ON modalmass.TileSetId = ts.Id
JOIN ReportingSecondaryList sl
JOIN ReportingGroup rg ON rg.ReportingSecondaryListId = sl.Id
JOIN ReportingGroupEntry groupentry ON groupentry.ReportingGroupId = rg.Id AND groupEntry.SolidSolutionCompositionalRangeId = modalmass.MineralId
WHERE sl.DisplayName= '{secondaryListGroupName?.Replace("'", "''")}'
GROUP BY Survey, Sample, SizeFraction, rg.Id
ORDER BY Survey, Sample, SizeFraction, ReportingGroup";

        /// <summary>
        /// Groups per mineral instead of per reporting group, with a label that joins the solid
        /// solution and range names with ' - '.
        /// </summary>
        public static string ModalMineralogyBySizeFraction => @"SELECT Survey, Sample, SizeFraction, ss.Name || ' - ' || sscr.Name, sscr.Colour as MineralColour, Sum(MinParticleWeight) * ts.SizeFractionWeight AS MineralWeight FROM ColorModalParticleMass modalmass
JOIN SolidSolutionCompositionalRange sscr ON sscr.Id = MineralId
JOIN SolidSolutionCompositionalRangeDefinition def ON def.Id = sscr.SolidSolutionCompositionalRangeDefinitionId
JOIN SolidSolution ss ON ss.Id = def.SolidSolutionId
JOIN TileSets ts ON modalmass.TileSetId = ts.Id
GROUP BY Survey, Sample, SizeFraction, MineralId
ORDER BY Survey, Sample, SizeFraction, MineralId";

        /// <summary>
        /// Sums element weights per atomic number within each survey, sample and size fraction,
        /// scaled by SizeFractionWeight like the modal queries.
        /// </summary>
        public static string AssayPerSizeFraction => @"SELECT Survey, Sample, SizeFraction, AtomicNumber, Sum(ElementParticleWeight) * ts.SizeFractionWeight AS ElementWeight FROM ElementalParticleAssay assay
JOIN TileSets ts ON assay.TileSetId = ts.Id
GROUP BY Survey, Sample, SizeFraction, AtomicNumber
ORDER BY Survey, Sample, SizeFraction, AtomicNumber";

        /// <summary>
        /// Returns each particle of one tile set with its area, perimeter, density and weight. The
        /// inner joins leave out particles that lack a ParticleProperty or
        /// ParticleCompositionProperty row.
        /// </summary>
        public static string GetAllParticlesForTileset(Guid tilesetId, int maxParticles)
        {
            string orderClause;
            string limitClause;
            // int.MaxValue means no limit: neither ORDER BY nor LIMIT is emitted, so the rows come
            // in whatever order SQLite returns them.
            if (maxParticles == int.MaxValue)
            {
                orderClause = limitClause = string.Empty;
            }
            else
            {
                // Otherwise the largest particles are kept: maxParticles 500 yields ORDER BY
                // ParticleAreaIncludingVoids DESC followed by LIMIT 500.
                orderClause = "ORDER BY ParticleAreaIncludingVoids DESC";
                limitClause = $"LIMIT {maxParticles}";
            }

            return $@"
SELECT p.Id, pp.PixelArea as ParticleAreaIncludingVoids, pp.PerimeterLength, pcp.Density, pcp.Weight FROM Particles p
JOIN ParticleProperty pp on p.Id = pp.id
JOIN ParticleCompositionProperty pcp on pcp.id = p.id
WHERE p.TileSetId = X'{ByteArrayToString(tilesetId.ToByteArray())}'
{orderClause}
{limitClause}";
        }

        /// <summary>
        /// Returns every grain across all tile sets with its range, pixel area, perimeter and
        /// particle, and omits grains without a GrainProperty row.
        /// </summary>
        public static string GetAllGrains => @"
SELECT g.Id, g.CompositionalRangeId, gp.PixelArea, gp.PerimeterLength, g.ParticleId FROM Grains g
JOIN GrainProperty gp on g.Id = gp.id";

        /// <summary>
        /// MineralName is the solid solution name alone when the range is named 'All', and 'solid
        /// solution - range' otherwise; rows are sorted by that name.
        /// </summary>
        public static string GetMineralDensities => @"
SELECT ssm.CompositionalRangeId AS MineralId, 
    CASE (sscr.Name) 
    WHEN 'All' then 
    ss.Name 
    ELSE ss.Name || ' - ' || sscr.Name 
    END as MineralName, ssm.Density as MineralDensity
FROM SolidSolution ss
JOIN SolidSolutionCompositionalRangeDefinition scd ON ss.Id = scd.SolidSolutionId
JOIN SolidSolutionCompositionalRange sscr ON sscr.SolidSolutionCompositionalRangeDefinitionId = scd.Id
JOIN SumSpectrumMetadata ssm on ssm.CompositionalRangeId = sscr.Id
ORDER BY MineralName";

        public static string GetAllGrainAssociations => @"SELECT ga.GrainId, ga.AssociatedGrainId, ga.AssociationLength FROM GrainAssociations ga";

        /// <summary>
        /// Returns one row per tile set that has a classified recipe, since the inner join drops
        /// tile sets without a matching recipe.
        /// </summary>
        public static string GetUnclassifiedDensity => @"
    SELECT r.UnclassifiedDensity From tilesets ts
    JOIN Recipe r on ts.ClassifiedRecipeId = r.Id";

    }
}
