using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Bulk mineralogy (BulkMIneralogyFactory) and the logic migrations (MineralLiveTimeLogicMigration with the tile
    /// visibility, long-axis/EED and inscribed-circle steps) on a measurement database filled by reports-fill.
    /// </summary>
    public sealed class SizesTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sizestests-" + Guid.NewGuid().ToString("N"));

        public SizesTests()
        {
            Directory.CreateDirectory(_folder);
            var file = Path.Combine(_folder, "measurement.txt");
            // The modal mineralogy of the entire measurement is region of interest 0.
            File.WriteAllText(file, ReportsMeasurement.Data.Replace("roi 1 ", "roi 0 ").Replace("modal 1 ", "modal 0 "));
            ReportsMeasurement.Run("reports-fill", _folder, file);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        [Fact]
        public void BulkMineralogyWeighsTheAreasAndDeportsEachElement()
        {
            var minerals = Path.Combine(_folder, "minerals.json");
            File.WriteAllText(minerals, @"{ 'unclassifiedColour': '#FFC000', 'unclassifiedDensity': 1.0,
  'minerals': [
    { 'name': 'Quartz', 'class': 'Silicates', 'group': 'Silica', 'formula': 'SiO2', 'colour': '#C0C0FF', 'density': 2.65 },
    { 'name': 'Pyrite', 'class': 'Sulphides', 'group': 'Pyrite group', 'formula': 'FeS2', 'colour': '#FFD700', 'density': 5.0 },
    { 'name': 'Chalcopyrite', 'class': 'Sulphides', 'group': 'Chalcopyrite group', 'formula': 'CuFeS2', 'colour': '#FF8000', 'density': 4.2 } ],
  'solidSolutions': [
    { 'name': 'Quartz', 'endMembers': [ 'Quartz' ], 'colour': '#C0C0FF', 'formula': 'SiO2' },
    { 'name': 'Pyrite', 'endMembers': [ 'Pyrite' ], 'colour': '#FFD700', 'formula': 'FeS2' },
    { 'name': 'Chalcopyrite', 'endMembers': [ 'Chalcopyrite' ], 'colour': '#FF8000', 'formula': 'CuFeS2' } ] }");

            var lines = ReportsMeasurement.Run("bulk-mineralogy", _folder, minerals);

            // Areas 90:80:70; weights 90*4.2 : 80*5.0 : 70*2.65.
            Assert.Contains("  Chalcopyrite: 37.5 / 39.23", lines);
            Assert.Contains("  Quartz: 29.17 / 19.25", lines);
            // Iron is 30.4% of chalcopyrite and 46.5% of pyrite by weight.
            Assert.Contains("  Fe: Chalcopyrite 38.19, Pyrite 61.81", lines);
            Assert.Contains("particles 3: area um2, ECD, long axis, ellipse minor axis, weight", lines);
        }

        [Fact]
        public void LogicMigrationsStoreTileVisibilityAndParticleSizes()
        {
            var database = Path.Combine(_folder, "XRayData.db");
            using (var connection = new SQLiteConnection("Data Source=" + database))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Two tiles overlapping by 50 pixels, and a 10 x 10 pixel square outline for every particle.
                    command.CommandText = @"UPDATE TileSets SET StitchInformation = '{""StitchedImageSize"":""400, 300"",""Tiles"":[{""TileId"":""0, 0"",""Region"":""0, 0, 250, 300""},{""TileId"":""1, 0"",""Region"":""200, 0, 200, 300""}]}';
                        UPDATE ParticleProperty SET Perimeter = '[""0, 0"",""10, 0"",""10, 10"",""0, 10""]';";
                    command.ExecuteNonQuery();
                }
            }

            var lines = ReportsMeasurement.Run("logic-migrate", database);

            Assert.Contains("acquisition tiles 2, visible parts 2", lines);
            // The square's diagonal at 1 um per pixel; the ellipse of p1's 100 um^2 with that major axis.
            Assert.Contains(lines, l => l.EndsWith(": long axis 14.142, equivalent ellipse 9.003"));
        }
    }
}
