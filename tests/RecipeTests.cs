/*
 * Tests loading a recipe of reference minerals and the pre-analysis check by running named
 * commands through WebTestUtils.Host against a reference database in a per-test temporary folder.
 * Each test gets its own folder from the constructor, and Dispose releases the X-ray database
 * locks and clears SQLite connection pools before deleting it, so pooled connections do not hold
 * the database file open. The collection attribute groups the class with the database tests, which
 * xUnit never runs in parallel with each other.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Host;
using Rendario.Applications.WelterenMineral.Database;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A recipe of the reference minerals loaded from the mineral reference database (recipe-load), and the check a
    /// classification runs first (pre-analysis-check) on a measurement made by measurement-make.
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class RecipeTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "recipe-" + Guid.NewGuid().ToString("N"));
        private readonly string _reference;

        public RecipeTests()
        {
            Directory.CreateDirectory(_dir);
            _reference = Path.Combine(_dir, "reference.db");
        }

        public void Dispose()
        {
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
            SQLiteConnection.ClearAllPools();
            // A folder that is still locked is left behind rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void RecipeOfTheReferenceMineralsLoadsAndEachFindsItselfNearest()
        {
            var (code, output) = WebTestUtils.Host("recipe-load", _reference, "Sand", "Quartz", "Hematite");

            Assert.Equal(0, code);
            // Quartz, Hematite and Unclassified; each reference mineral has its own spectrum, so it is its own nearest.
            Assert.Contains("recipe Sand: 2 mineral variations, 3 solid solutions", output);
            Assert.Contains("nearby Quartz: Quartz (chemistry error 0.00)", output);
            Assert.Contains("nearby Hematite: Hematite (chemistry error 0.00)", output);
        }

        [Fact]
        public void MineralAddedWithoutDensityStopsTheRecipe()
        {
            // Adds a pyrite mineral with composition and colour but no density.
            Assert.Equal(0, WebTestUtils.Host("mre-add-mineral", _reference, "Sulphides|Pyrite group|Pyrite|Pyrite", "#FFD700", "Fe=46.55", "S=53.45").Code);

            var (code, output) = WebTestUtils.Host("recipe-load", _reference, "Fool's gold", "Pyrite");

            // Loading a recipe containing that mineral fails with exit code 1, and the output
            // names the missing density.
            Assert.Equal(1, code);
            Assert.Contains("not loaded: No density defined for mineral Pyrite", output);
        }

        [Fact]
        public void MeasurementIsReadyForAnalysisWithALoadableRecipeOnly()
        {
            var quartz = Path.Combine(_dir, "quartz.msa");
            WebTestUtils.Host("mineral-synthesize", _reference, "Si=46.74,O=53.26", quartz);
            WebTestUtils.Host("recipe-load", _reference, "Sand", "Quartz");
            var project = Path.Combine(_dir, "sample.mapsproj");
            // The tile set identifier is the third space-separated word of measurement-make's
            // output.
            var tileSet = WebTestUtils.Host("measurement-make", project, quartz).Output.Split(' ')[2];

            var (code, output) = WebTestUtils.Host("pre-analysis-check", _reference, "Sand", project, tileSet);
            Assert.Equal(0, code);
            Assert.StartsWith("ready for analysis with recipe Sand at Teneo / XFlash 6 Series / 15 kV", output);

            (code, output) = WebTestUtils.Host("pre-analysis-check", _reference, "No such recipe", project, tileSet);
            // An unknown recipe name fails the check with exit code 1.
            Assert.Equal(1, code);
            Assert.Contains("cannot be loaded from the mineral reference database", output);
        }
    }
}
