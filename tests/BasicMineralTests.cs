/*
 * Writes a small mineral reference JSON to a uniquely named temporary file, loads it with
 * Host.MineralReferenceFile, and checks what is built from it: database lookups, compositional
 * flattening, deportment and point classification. xUnit creates a new class instance for each
 * test, so each test gets its own file and its own freshly loaded database. Dispose deletes the
 * file. RunHost, which captures the host program's console output, is also used by BasicTests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Welteren.Report.Calculations;
using Xunit;

namespace Tests
{
    /// <summary>Jobs on the mineral database (017): lookup, compositional flattening, deportment (029), classified points (012).</summary>
    public class BasicMineralTests : IDisposable
    {
        /// <summary>
        /// The JSON uses single quotes. It has four minerals and three solid solutions. Olivine has
        /// two ranges laid along the X axis, 0..90 and 90..100. Pyrite and Chalcopyrite are solid
        /// solutions with a single end member and no ranges.
        /// </summary>
        private const string Reference = @"{
  'unclassifiedColour': '#FFC000', 'unclassifiedDensity': 1.0,
  'minerals': [
    { 'name': 'Forsterite', 'class': 'Silicates', 'group': 'Olivine group', 'formula': 'Mg2SiO4', 'colour': '#7FBF3F', 'density': 3.2 },
    { 'name': 'Fayalite', 'class': 'Silicates', 'group': 'Olivine group', 'formula': 'Fe2SiO4', 'colour': '#3F5F1F', 'density': 4.4 },
    { 'name': 'Pyrite', 'class': 'Sulphides', 'group': 'Pyrite group', 'formula': 'FeS2', 'colour': '#FFD700', 'density': 5.0 },
    { 'name': 'Chalcopyrite', 'class': 'Sulphides', 'group': 'Chalcopyrite group', 'formula': 'CuFeS2', 'colour': '#FF8000', 'density': 4.2 } ],
  'solidSolutions': [
    { 'name': 'Olivine', 'endMembers': [ 'Forsterite', 'Fayalite' ], 'colour': '#40A040', 'formula': '(Mg,Fe)2SiO4',
      'ranges': [ { 'name': 'Fo90-100', 'points': [ [ 90, 0 ], [ 100, 0 ] ], 'colour': '#60C060' },
                  { 'name': 'Fo0-90', 'points': [ [ 0, 0 ], [ 90, 0 ] ], 'colour': '#306030' } ] },
    { 'name': 'Pyrite', 'endMembers': [ 'Pyrite' ], 'colour': '#FFD700', 'formula': 'FeS2' },
    { 'name': 'Chalcopyrite', 'endMembers': [ 'Chalcopyrite' ], 'colour': '#FF8000', 'formula': 'CuFeS2' } ] }";

        /// <summary>
        /// The GUID in the name stops concurrently running test classes from sharing one file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "minerals-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly Host.MineralReferenceFile.Loaded _loaded;

        public BasicMineralTests()
        {
            File.WriteAllText(_file, Reference);
            // Loading in the constructor gives every test its own database, so a change such as
            // disabling a range does not reach other tests.
            _loaded = Host.MineralReferenceFile.Load(_file);
        }

        public void Dispose() => File.Delete(_file);

        /// <summary>
        /// Throws if the name is not among the loaded variations.
        /// </summary>
        private MineralVariationId Id(string name) => _loaded.VariationsByName[name].Id;

        /// <summary>
        /// Single throws unless exactly one range has this name at the compositional-range level.
        /// For a solid solution without ranges, such as Pyrite, that name is the solution's own
        /// name.
        /// </summary>
        private CompositionalRangeEntry Range(string name) =>
            _loaded.Database.CompositionalRangesById.Values.Single(r => r.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange] == name);

        [Fact]
        public void MineralDatabaseLooksUpMineralsHierarchyAndRanges()
        {
            var db = _loaded.Database;
            var fayalite = db.GetMineralEntry(Id("Fayalite"));
            Assert.Equal("Silicates", fayalite.Class);
            Assert.Equal("Olivine group", fayalite.Group);
            Assert.Equal(4.4, fayalite.Density);
            Assert.Equal("Olivine", db.GetSolidSolutionsForEndMember(fayalite.Id).Single().NameTypeSafe.AsString);
            // A range's density is the mean of its end members; its assay comes from the formula.
            Assert.Equal(3.8, Range("Fo90-100").Density, 9);
            // Sulphur in FeS2 is about 64.12 / 119.97 = 0.534 by weight, which rounds to 0.5 at
            // one decimal place.
            Assert.Equal(0.5, Range("Pyrite").ElementalAssay.Single(a => a.Key.Symbol == "S").Value, 1);
            // Colours are compared as ARGB integers, so the #60C060 of the Fo90-100 range must
            // carry through exactly.
            Assert.Equal(Color.FromArgb(0x60, 0xC0, 0x60).ToArgb(), Range("Fo90-100").Colour[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange].ToArgb());
        }

        [Fact]
        public void FlattenPlacesSolidSolutionCompositionOnItsRange()
        {
            var engine = new CompositionalFlattenEngine(_loaded.Database);
            // 95% forsterite places the composition at X 95, inside 90..100.
            Assert.True(engine.ComputeSolidSolutionComposition(new Dictionary<MineralVariationId, double> { { Id("Forsterite"), 0.95 }, { Id("Fayalite"), 0.05 } }, out var rich, false));
            var hit = rich.Single();
            Assert.Equal("Fo90-100", hit.Key.CompositionalRange.Name);
            Assert.Equal(95, hit.Value.Position.X, 3);

            // 30% forsterite gives X 30, which falls in the 0..90 range.
            Assert.True(engine.ComputeSolidSolutionComposition(new Dictionary<MineralVariationId, double> { { Id("Forsterite"), 0.3 }, { Id("Fayalite"), 0.7 } }, out var poor, false));
            Assert.Equal("Fo0-90", poor.Single().Key.CompositionalRange.Name);

            // Minerals outside a ranged solid solution fall into its entire range, share by share.
            Assert.True(engine.ComputeSolidSolutionComposition(new Dictionary<MineralVariationId, double> { { Id("Pyrite"), 0.6 }, { Id("Chalcopyrite"), 0.4 } }, out var mixed, false));
            // Pyrite keeps its 0.6 share as its concentration.
            Assert.Equal(0.6, mixed.Single(m => m.Key.SolidSolutionName.AsString == "Pyrite").Value.Concentration, 9);
        }

        [Fact]
        public void FlattenRejectsACompositionInADisabledRange()
        {
            var range = _loaded.Database.SolidSolutionCompositionalRanges.Values.SelectMany(d => d.CompositionalRanges).Single(r => r.Name == "Fo0-90");
            // This changes the loaded database itself; the engine built after this line sees the
            // range as disabled.
            range.Enabled = false;
            var engine = new CompositionalFlattenEngine(_loaded.Database);
            // A composition at X 30 lands only in the disabled range, so the call returns false
            // and an empty result.
            Assert.False(engine.ComputeSolidSolutionComposition(new Dictionary<MineralVariationId, double> { { Id("Forsterite"), 0.3 }, { Id("Fayalite"), 0.7 } }, out var result, false));
            Assert.Empty(result);
        }

        /// <summary>
        /// Implements the abstract members with fixed weights; the percentages come from the
        /// inherited ComputePercents.
        /// </summary>
        private sealed class Weights : IBulkMineralResultByWeight
        {
            public Weights(IMineralDatabase db, Dictionary<CompositionalRangeEntry, double> weights)
            {
                MineralDatabase = db;
                BulkValue = weights;
                BulkValuePercent = ComputePercents(weights);
            }

            public override IMineralDatabase MineralDatabase { get; }
            public override Dictionary<CompositionalRangeEntry, double> BulkValue { get; protected set; }
            public override Dictionary<CompositionalRangeEntry, double> BulkValuePercent { get; protected set; }
        }

        [Fact]
        public void DeportmentSplitsEachElementAcrossTheMinerals()
        {
            // Pyrite has weight 40 and chalcopyrite weight 20. Only Cu, Fe and S occur in their
            // formulas, so those are the three elements expected below.
            var weights = new Weights(_loaded.Database, new Dictionary<CompositionalRangeEntry, double> { { Range("Pyrite"), 40 }, { Range("Chalcopyrite"), 20 } });
            var deportment = new DeportmentFactory().CalculateFullDeportment(weights).ToDictionary(d => d.Element.Symbol);
            Assert.Equal(new[] { "Cu", "Fe", "S" }, deportment.Keys.OrderBy(k => k));
            var iron = deportment["Fe"].Deportment;
            var pyriteIron = 40 * Range("Pyrite").ElementalAssay.Single(a => a.Key.Symbol == "Fe").Value;
            var chalcopyriteIron = 20 * Range("Chalcopyrite").ElementalAssay.Single(a => a.Key.Symbol == "Fe").Value;
            // Fe is about 0.4655 of FeS2 and 0.3043 of CuFeS2 by weight. That gives 40 * 0.4655 =
            // 18.62 and 20 * 0.3043 = 6.09, so pyrite's share is 18.62 / 24.71 ≈ 0.754.
            Assert.Equal(pyriteIron / (pyriteIron + chalcopyriteIron), iron[Range("Pyrite")], 9);
            // Only chalcopyrite contains copper, so all of the Cu goes to it.
            Assert.Equal(1.0, deportment["Cu"].Deportment[Range("Chalcopyrite")], 9);
        }

        /// <summary>
        /// A fixed point at (5, 5) that represents a 10 x 10 region of 100 pixels and serves as its
        /// own X-ray id.
        /// </summary>
        private sealed class Position : IXRayPosition, IXRayId
        {
            public Point XRayCoordinate => new Point(5, 5);
            public IImageRegion RepresentedRegion { get; } = new ImageRegion(new Rectangle(0, 0, 10, 10));
            public int RepresentedRegionPixelCount => 100;
            public IXRayId XrayId => this;
            public bool LongCountPixel => false;
        }

        [Fact]
        public void ClassifiedPointTakesTheFirstAcceptedMatchOrIsUnclassified()
        {
            var engine = new CompositionalFlattenEngine(_loaded.Database);
            var match = new MineralCombinationMatch(new Dictionary<MineralVariationId, double> { { Id("Forsterite"), 0.95 }, { Id("Fayalite"), 0.05 } },
                0.9, 0.1, 2, new List<string>(), 0);
            var point = PointClassificationResult.Create(engine, new Position(), new List<IMineralCombinationMatch> { match }, null, 10, 100);
            Assert.Equal("Fo90-100", point.DominantCompositionalRange.Name);
            // The spectral match comes from the second argument of the match, 0.9.
            Assert.Equal(0.9, point.SpectralMatch);

            // A null entry in the match list counts as no match: the point is Unclassified, its
            // spectral match is 0 and its raw error is NaN.
            var none = PointClassificationResult.Create(engine, new Position(), new List<IMineralCombinationMatch> { null }, null, 10, 100);
            Assert.Equal(SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange, none.DominantCompositionalRange);
            Assert.Equal(0, none.SpectralMatch);
            Assert.True(double.IsNaN(none.RawError));
        }

        /// <summary>
        /// Temporarily points the process-wide Console.Out at a StringWriter, asserts that
        /// Host.Program.Main returns 0, and returns everything it printed. The finally block
        /// restores the previous writer even when Main throws or the assertion fails.
        /// </summary>
        internal static string RunHost(params string[] args)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Host.Program.Main(args));
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void ElementDatabaseGivesElementColoursAndNeedsAllElements()
        {
            var file = Path.Combine(Path.GetTempPath(), "elements-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // Writes one row for each atomic number 1..92. The colour is z in two hex digits,
                // the display order is 93 - z and only z 26 is shown by default. Iron therefore
                // gets #00001A, and U (92) gets order 1, followed by Pa and Th.
                File.WriteAllLines(file, Enumerable.Range(1, 92).Select(z => $"{z},#0000{z:X2},{93 - z},{z == 26}"));
                var output = RunHost("elements", file, "Fe");
                Assert.Contains("Fe: colour #00001A", output);
                Assert.Contains("shown by default: Fe" + Environment.NewLine, output);
                Assert.Contains("display order: U Pa Th", output);

                File.WriteAllLines(file, Enumerable.Range(1, 91).Select(z => $"{z},#000000,{z},false"));
                // A table of 91 elements is refused. The ArgumentException comes back wrapped as
                // the inner exception, so ThrowsAny accepts the outer one of any type.
                var tooFew = Assert.ThrowsAny<Exception>(() => RunHost("elements", file));
                Assert.IsType<ArgumentException>(tooFew.InnerException);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ClassifiedPointOfAnAcceptedMatchWithoutMineralsIsUnclassified()
        {
            var engine = new CompositionalFlattenEngine(_loaded.Database);
            // An accepted match with an empty mineral dictionary must still classify the point as
            // Unclassified with spectral match 0.
            var empty = new MineralCombinationMatch(new Dictionary<MineralVariationId, double>(), 0.9, 0.1, 2, new List<string>(), 0);
            var point = PointClassificationResult.Create(engine, new Position(), new List<IMineralCombinationMatch> { empty }, null, 10, 100);
            Assert.Equal(SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange, point.DominantCompositionalRange);
            Assert.Equal(0, point.SpectralMatch);
        }

        [Fact]
        public void ConcaveQuadRangeLeavesItsNotchOut()
        {
            // The vertex (50, 40) points into the shape and makes a notch. (50, 20) lies below
            // that vertex and so outside, while (50, 60) lies inside.
            var quad = new QuadCompositionalRange(new[] { new PointF(0, 0), new PointF(50, 40), new PointF(100, 0), new PointF(50, 100) });
            Assert.False(quad.Contains(50, 20));
            Assert.True(quad.Contains(50, 60));
        }

        [Fact]
        public void RangeLabelsAreShownAsStoredWithoutTheSyntheticAsterisk()
        {
            // No range entry is synthetic: its solid solution and range names are its own, as a report titles them.
            Assert.Equal("Pyrite", Range("Pyrite").GetLabelAtLevel(MineralDatabaseHierarchy.ReportingLevel.SolidSolution).DecoratedName);
            // The range-level label must equal the stored name exactly.
            Assert.Equal("Fo90-100", Range("Fo90-100").GetLabelAtLevel(MineralDatabaseHierarchy.ReportingLevel.CompositionalRange).DecoratedName);
        }
    }
}
