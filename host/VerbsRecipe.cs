/*
 * Implements the pre-analysis-check command. It looks up the recipe named in args[1] in the
 * reference database at args[0] and reads the SEM configuration of the tile set args[3] of the
 * project file args[2]. It passes both, with the tile set's data folder, to PreAnalysisChecker.
 * Exit code 1 with a "not ready" line means the check threw a dataset or path-length error; exit
 * code 0 prints the configuration that was checked.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenAppLib;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;

namespace Host
{
    /// <summary>
    /// The check a classification runs before it starts (part 009's PreAnalysisChecker): the recipe's
    /// reference data loads for the measurement's SEM configuration and its deepest result tile path
    /// stays within the path limit.
    /// </summary>
    public static class VerbsRecipe
    {
        [Verb("pre-analysis-check", "REFDB RECIPE PROJECT TILESET  check a measurement (made with measurement-make) before its analysis with the recipe RECIPE of the mineral reference database REFDB (PreAnalysisChecker)")]
        static int PreAnalysisCheck(string[] args)
        {
            VerbsDatabase.UseSQLite();
            // The reference database path is made absolute first, so a relative REFDB argument
            // resolves against the current directory.
            var reference = new MineralReferenceDbContextFactory(Path.GetFullPath(args[0]), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            new XRayDbContextWarmup(reference).Initialize();
            RecipeId recipeId;
            using (var context = reference.Connect(DbConnectMode.ReadOnly))
            {
                // AsEnumerable pulls every recipe into memory, so the name match is C#'s
                // case-sensitive ordinal equality and the first match wins. An unmatched name
                // yields RecipeId.EmptyRecipeId rather than an error here.
                recipeId = context.RecipesList.AsEnumerable().FirstOrDefault(r => r.Name == args[1])?.Id ?? RecipeId.EmptyRecipeId;
            }

            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            // The source's name is the project file name without its extension, for example "run1"
            // for "/data/run1.maps". Guid.Parse throws on a malformed TILESET.
            var source = new MapsDataSource(Path.GetFullPath(args[2]), Guid.Parse(args[3]), Path.GetFileNameWithoutExtension(args[2]), "Tile set", factories);
            var config = new MapsMeasurementData(source, factories).MeasurementSemConfiguration;
            var mineralService = new MineralService(new NearbyMineralFinderService());
            var checker = new PreAnalysisChecker(new MineralReferenceDataLoaderFactory(new ElementSpectraService(), mineralService.MineralCalculationService, mineralService.NearbyFinderService, null), reference);
            try
            {
                checker.Check(source.DataFolder, recipeId, config);
            }
            catch (Exception ex) when (ex is InvalidDatasetException || ex is PathTooLongException)
            {
                // Only these two exception types become exit code 1; any other exception leaves
                // the command uncaught. The inner message is appended after a colon when one
                // exists.
                Console.WriteLine($"not ready: {ex.Message}{(ex.InnerException != null ? ": " + ex.InnerException.Message : "")}");
                return 1;
            }

            Console.WriteLine($"ready for analysis with recipe {args[1]} at {config.SemType} / {config.XrayDetector} / {config.BeamVoltageKV} kV");
            return 0;
        }
    }
}
