/*
 * Checks recipe loading, recipe validation and the reading of a written measurement, all on SQLite
 * databases in a temp folder that each test instance owns. The constructor creates that folder and
 * selects SQLite. Dispose releases the database locks and pooled connections, and only then
 * deletes the folder. Two tests migrate a reference database, store a recipe through a write
 * context, and then query it through a read-only one. The third test calls host verbs in-process
 * through Run and reads the measurement files they leave. The collection attribute puts the class
 * in xUnit's default collection for DatabaseTests, so the two classes never run in parallel.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Host;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenMineralModel;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.RecipeHelpers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The recipe loader the Bootstrapper registers (MineralReferenceDataLoaderFactory), on a
    /// mineral reference database made by the project's migrations.
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class ClassificationTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) makes the folder unique, so classes
        /// running at the same time never share database files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "classification-" + Guid.NewGuid().ToString("N"));

        public ClassificationTests()
        {
            Directory.CreateDirectory(_dir);
            VerbsDatabase.UseSQLite();
        }

        public void Dispose()
        {
            // Locks and pooled connections can keep the database files open, so they are released
            // first; otherwise the recursive delete could fail on a file still in use.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            // An IOException here is swallowed, so a file that is still held does not fail a test
            // whose assertions already passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void RecipeLoadStopsAtAMissingRecipeAndAtAConfigurationWithoutCarbon()
        {
            // Migrating to the latest version gives the reference database its schema and the
            // reference data that the recipe below draws its palette, element palette and mineral
            // from.
            var reference = new MineralReferenceDbContextFactory(Path.Combine(_dir, "reference.db"), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            reference.MigrateToLatest();
            RecipeId recipeId;
            using (var context = reference.Connect(DbConnectMode.Write))
            {
                // An existing palette and element palette are reused when the database holds them,
                // and fresh ones are made otherwise; the rule set needs at least one stored
                // mineral, or First throws.
                var recipe = new Recipe("Loaded recipe", context.PalettesList.FirstOrDefault() ?? new Palette { Name = "Palette" },
                    context.ElementPalettes.FirstOrDefault() ?? new ElementPalette("Elements"));
                recipe.RuleSets.Add(new RuleSet(recipe, context.MineralsList.First()));
                context.RecipesList.Add(recipe);
                context.SaveChanges();
                // The id is read after SaveChanges, once the recipe is stored, so the loader below
                // can find it by that id.
                recipeId = recipe.Id;
            }

            var loader = new MineralReferenceDataLoaderFactory(new ElementSpectraService(), new MineralService(new NearbyMineralFinderService()).MineralCalculationService,
                new NearbyMineralFinderService(), null).CreateFromMineralReferenceDatabase();
            var config = new SystemConfiguration("Teneo", "XFlash 6 Series", 15);
            using (var context = reference.Connect(DbConnectMode.ReadOnly))
            {
                // EmptyRecipeId matches no stored recipe, so the loader reports the failure in
                // ValidationError instead of throwing.
                Assert.Contains("cannot be loaded", loader.LoadRecipeAndComputeVariations(context, RecipeId.EmptyRecipeId, config).ValidationError);
                // The reference data holds element spectra for O, Mg, Al, Si, Ca and Fe only at Quanta 20 kV: the loader requires carbon.
                var loaded = loader.LoadRecipeAndComputeVariations(context, recipeId, new SystemConfiguration("Quanta", "XFlash 6 Series", 20));
                Assert.Equal("Loaded recipe", loaded.RecipeName);
                Assert.StartsWith("Unable to find carbon", loaded.ValidationError);
                // The 5 kV configuration has no element spectra, which makes a third, separate
                // validation error.
                Assert.Contains("no element spectra", loader.LoadRecipeAndComputeVariations(context, recipeId, new SystemConfiguration("Teneo", "XFlash 6 Series", 5)).ValidationError);
            }
        }

        /// <summary>
        /// Captures everything a verb writes to Console.Out and asserts that Main returned 0; the
        /// finally block restores the previous writer even when Main throws or the assertion fails,
        /// so later output does not go into a discarded StringWriter.
        /// </summary>
        private static string Run(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(args));
                return output.ToString();
            }
            finally
            {
                Console.SetOut(previous);
            }
        }

        [Fact]
        public void MeasurementMadeByTheWritersIsReadAsTheClassificationReadsItUntilItsBseImageIsGone()
        {
            var reference = Path.Combine(_dir, "reference.db");
            var quartz = Path.Combine(_dir, "quartz.msa");
            var haematite = Path.Combine(_dir, "haematite.msa");
            // Each composition is given in weight percent and sums to 100: 46.74 + 53.26 for the
            // first, 69.94 + 30.06 for the second.
            Run("mineral-synthesize", reference, "Si=46.74,O=53.26", quartz);
            Run("mineral-synthesize", reference, "Fe=69.94,O=30.06", haematite);
            var project = Path.Combine(_dir, "sample.mapsproj");
            // The tile set GUID is the third space-separated word (index 2) of what
            // measurement-make prints.
            var tileSetId = Guid.Parse(Run("measurement-make", project, quartz, haematite).Split(' ')[2]);

            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            var source = new MapsDataSource(project, tileSetId, "sample", "Tile set", factories);
            var data = new MapsMeasurementData(source, factories);
            Assert.True(data.VerifyFilesExistAndHaveValidData(out var error), error);
            Assert.True(data.MeasurementSemConfiguration.IsIdenticalTo(new SystemConfiguration("Teneo", "XFlash 6 Series", 15)));
            // Two spectrum files give a 2 by 1 pixel image and, below, two X-rays.
            Assert.Equal(new System.Drawing.Size(2, 1), data.MeasurementProperties.ImageSizePixels);
            using (var reader = data.GetXRayReaderFactory(null))
            {
                Assert.Equal(2, (int)reader.XrayCount);
                // The reader's sample spectrum must hold exactly the counts of the first
                // synthesized file.
                Assert.Equal(EmsSpectrum.LoadFromFile(quartz, false).TotalCounts, reader.GetSampleSpectrum().TotalCounts);
            }

            // Only the BSE pyramid folder is removed, so the failed check that follows comes from
            // the missing BSE image alone.
            Directory.Delete(Path.Combine(source.DataFolder, MapsBsePyramidInfo.BsePyramidFolder), true);
            Assert.False(data.VerifyFilesExistAndHaveValidData(out error));
            Assert.StartsWith("BSE image is not available", error);
        }

        [Fact]
        public void RecipeValidatorOffersTheRecipesForEachConfigurationWithElementReferences()
        {
            var reference = new MineralReferenceDbContextFactory(Path.Combine(_dir, "reference.db"), new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            reference.MigrateToLatest();
            using (var context = reference.Connect(DbConnectMode.Write))
            {
                context.RecipesList.Add(new Recipe("Offered recipe", context.PalettesList.FirstOrDefault() ?? new Palette { Name = "Palette" },
                    context.ElementPalettes.FirstOrDefault() ?? new ElementPalette("Elements")));
                context.SaveChanges();
            }

            // The validator queries the migrated reference database through the same loader
            // factory that the first test builds by hand.
            var validator = new RecipeValidator(reference, new MineralReferenceDataLoaderFactory(new ElementSpectraService(),
                new MineralService(new NearbyMineralFinderService()).MineralCalculationService, new NearbyMineralFinderService(), null), null);
            var valid = validator.GetValidRecipesForAllSemConfigurations();
            Assert.Contains(valid, e => e.Key.IsIdenticalTo(new SystemConfiguration("Teneo", "XFlash 6 Series", 15)));
            // Single fails unless every configuration offers exactly one recipe, the one stored
            // above, even though that recipe has no rule set.
            Assert.All(valid.Values, recipes => Assert.Equal("Offered recipe", recipes.Single().Name));
        }
    }
}
