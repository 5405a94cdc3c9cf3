/*
 * Drives the grains-segment verb over a synthetic measurement: two rectangular particles, each
 * split into mineral-labelled regions, and a two-mineral catalogue written as JSON by the
 * constructor. Segment passes the project path, the catalogue, the particle rectangles and the
 * regions, then any options. The tests check the grain count, convex hull, grain areas and border
 * lengths, the forced run and an immediate cancel.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Part 023 (Reporting): grain segmentation of a measurement's particles (the engine's runner), forced or cancelled.</summary>
    public class GrainsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "grains-" + Guid.NewGuid().ToString("N"));

        private readonly string _minerals;

        public GrainsTests()
        {
            Directory.CreateDirectory(_folder);
            _minerals = Path.Combine(_folder, "minerals.json");
            File.WriteAllText(_minerals, @"{ 'unclassifiedColour': '#FFC000', 'unclassifiedDensity': 1.0,
  'minerals': [
    { 'name': 'Quartz', 'class': 'Silicates', 'group': 'Silica', 'formula': 'SiO2', 'colour': '#C0C0FF', 'density': 2.65 },
    { 'name': 'Pyrite', 'class': 'Sulphides', 'group': 'Pyrite group', 'formula': 'FeS2', 'colour': '#FFD700', 'density': 5.0 } ],
  'solidSolutions': [
    { 'name': 'Quartz', 'endMembers': [ 'Quartz' ], 'colour': '#C0C0FF', 'formula': 'SiO2' },
    { 'name': 'Pyrite', 'endMembers': [ 'Pyrite' ], 'colour': '#FFD700', 'formula': 'FeS2' } ] }");
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>Particle 1: quartz beside pyrite; particle 2: two quartz halves.</summary>
        private string[] Segment(params string[] options) => ReportsMeasurement.Run(new[] { "grains-segment", Path.Combine(_folder, "project.xml"), _minerals,
            "0,0,20,10", "30,0,10,10", "0,0,10,10=Quartz", "10,0,10,10=Pyrite", "30,0,5,10=Quartz", "35,0,5,10=Quartz" }.Concat(options).ToArray());

        [Fact]
        public void RegionsOfOneMineralMergeIntoAGrainAndNeighbouringGrainsShareTheirBorder()
        {
            // The first output line is dropped so the grain count comes first; in the forced run
            // that first line reports the forced flag.
            var lines = Segment().Skip(1).ToArray();

            Assert.Equal("3 grains", lines[0]);
            Assert.Contains("particle 30,0,10,10: convex hull 30,0 39,0 39,9 30,9", lines);
            // The two 5×10 quartz halves merge into one grain of 100 pixels; at 0.5 um per pixel
            // that is 100 × 0.25 = 25 um2.
            Assert.StartsWith("  grain 3 Quartz: bounds 30,0,10,10, area 25 um2", lines.Single(l => l.StartsWith("  grain 3")));
            // 10 pixels of 0.5 um face each other, each grain owning half; 28 outline pixels face the background.
            var quartz = Array.FindIndex(lines, l => l.StartsWith("  grain 1 Quartz: bounds 0,0,10,10"));
            // 28 × 0.5 um gives 14 um, and half of 10 × 0.5 um gives 2.5 um.
            Assert.Equal(new[] { "    borders background: 14 um", "    borders grain 2: 2.5 um" }, lines.Skip(quartz + 1).Take(2));
        }

        [Fact]
        public void ForcedParticulationFindsTheParticlesInTheBseImageAndFusesTheirGrains()
        {
            var lines = Segment("--forced");

            // Forcing gives the same three grains and the same borders as the plain run.
            Assert.Equal(new[] { "forced particulation and grain fusing: True", "3 grains", "particle 0,0,20,10: convex hull 0,0 19,0 19,9 0,9" }, lines.Take(3));
            var quartz = Array.FindIndex(lines, l => l.StartsWith("  grain 1 Quartz: bounds 0,0,10,10, area 25 um2"));
            Assert.Equal(new[] { "    borders background: 14 um", "    borders grain 2: 2.5 um" }, lines.Skip(quartz + 1).Take(2));
        }

        [Fact]
        public void SegmentationCancelledAtOnceStoresNoGrains()
        {
            var lines = Segment("--cancel");

            Assert.Contains("grain segmentation cancelled", lines);
            // Cancelling at once still reports a grain count, of zero.
            Assert.Contains("0 grains", lines);
        }
    }
}
