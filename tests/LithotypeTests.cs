/*
 * Stores a three-end-member lithotype rule set from JSON in a configuration database, reads it
 * back and deletes it. A second test classifies one sample's particles by that rule set and checks
 * each lithology's modal mineralogy. The constructor writes the rule set file. That second test
 * first loads two measurements of the same sample through db-bulk, then stores the rule set and
 * queries.
 */
using System;
using System.IO;
using Host;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A custom lithotype rule set (002) saved, read back and deleted, and a sample's modal mineralogy by lithology (032).
    /// </summary>
    [Collection("Test collection for Tests.DatabaseTests")]
    public class LithotypeTests : IDisposable
    {
        /// <summary>
        /// A fixed id, so the expected output line and the delete call can name the rule set.
        /// </summary>
        private const string Id = "3d9b6f0e-8a41-4c2e-9f57-1b2c3d4e5f60";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lithotype-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;
        private readonly string _ruleSet;

        public LithotypeTests()
        {
            Directory.CreateDirectory(_dir);
            _config = Path.Combine(_dir, "config.db");
            // Core: carbonate rock at half carbonate or more; mudstone at half clay or more, with no more quartz than clay.
            _ruleSet = Path.Combine(_dir, "core.json");
            // The $id/$ref pairs let each constraint point at an end member declared above, and
            // $type picks the constraint kind.
            File.WriteAllText(_ruleSet, @"{ '$id': '1', 'Id': '" + Id + @"', 'Name': 'Core', 'IsDefaultRuleSet': false,
  'EndMember1': { '$id': '2', 'Name': 'Quartz', 'MineralIds': [ 'MineralName=Quartz' ] },
  'EndMember2': { '$id': '3', 'Name': 'Carbonate', 'MineralIds': [ 'Group=Carbonate' ] },
  'EndMember3': { '$id': '4', 'Name': 'Clay', 'MineralIds': [ 'Group=Clay' ] },
  'Lithologies': [
    { 'Name': 'Carbonate rock', 'Regions': [ { 'Constraints': [
      { '$type': 'Welteren.Configuration.Model.CompositionConstraint, Welteren', 'EndMember': { '$ref': '3' }, 'Value': 0.5, 'GreaterThan': true } ] } ] },
    { 'Name': 'Mudstone', 'Regions': [ { 'Constraints': [
      { '$type': 'Welteren.Configuration.Model.CompositionConstraint, Welteren', 'EndMember': { '$ref': '4' }, 'Value': 0.5, 'GreaterThan': true },
      { '$type': 'Welteren.Configuration.Model.RatioConstraint, Welteren', 'FromEndMember': { '$ref': '4' }, 'ToEndMember': { '$ref': '2' }, 'Value': 0.5, 'GreaterThan': false } ] } ] } ] }");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void CustomRuleSetIsStoredReadBackByItsIdAndDeleted()
        {
            Assert.Equal(new[]
            {
                $"rule set Core ({Id}): Quartz [MineralName=Quartz], Carbonate [Group=Carbonate], Clay [Group=Clay]",
                "  Carbonate rock: Carbonate >= 0.5",
                "  Mudstone: Clay >= 0.5 and Quartz/(Clay+Quartz) <= 0.5"
            }, ReportsMeasurement.Run("lithotype-store", _config, _ruleSet));
            // A second rule set under the same id is refused.
            Assert.Equal(1, Program.Main(new[] { "lithotype-store", _config, _ruleSet }));

            // After deleting, the command lists the rule sets that remain.
            Assert.Equal(new[] { "rule sets: Carbonates, Mudrock, Shale" }, ReportsMeasurement.Run("lithotype-delete", _config, Id));
        }

        [Fact]
        public void ModalMineralogyByLithologyIsOfTheSamplesLatestClassification()
        {
            var minerals = Path.Combine(_dir, "minerals.csv");
            File.WriteAllLines(minerals, new[] { "Silicates;Quartz;Quartz;Quartz", "Carbonates;Carbonate;Calcite;Calcite", "Carbonates;Carbonate;Dolomite;Dolomite", "Silicates;Clay;Illite;Illite" });
            // core1 measured twice: first all quartz, then three particles.
            foreach (var measurement in new[] { new[] { "Quartz=100" }, new[] { "Calcite=80;Quartz=20", "Dolomite=70;Calcite=10;Illite=20", "Illite=60;Quartz=30;Calcite=10" } })
            {
                // Each measurement gets its own random folder but the same file name core1.csv, so
                // both load as sample core1.
                var particles = Path.Combine(_dir, Guid.NewGuid().ToString("N"), "core1.csv");
                Directory.CreateDirectory(Path.GetDirectoryName(particles));
                File.WriteAllLines(particles, measurement);
                ReportsMeasurement.Run("db-bulk", _config, _dir, "data", minerals, particles);
            }

            // Each test has a fresh config.db, so the rule set is stored again here.
            ReportsMeasurement.Run("lithotype-store", _config, _ruleSet);
            // Particles 1 and 2 are each 80% carbonate, so both are carbonate rock; over their 200
            // pixels Calcite is (80 + 10)/200 = 45% and Dolomite 70/200 = 35%.
            var lines = ReportsMeasurement.Run("lithotype-modal", _config, Path.Combine(_dir, "data.db"), "core1", "Core");

            // Only the later measurement's three particles are counted.
            Assert.EndsWith(": 3 particles", lines[0]);
            // The first two particles (100 pixels each) are carbonate rock, the third mudstone.
            Assert.Contains("Carbonate rock: Calcite 45%, Dolomite 35%, Illite 10%, Quartz 10%", lines);
            // Particle 3 has 60% clay and Quartz/(Clay+Quartz) = 30/90 ≈ 0.33, within both
            // Mudstone limits, and only 10% carbonate.
            Assert.Contains("Mudstone: Illite 60%, Quartz 30%, Calcite 10%", lines);
        }
    }
}
