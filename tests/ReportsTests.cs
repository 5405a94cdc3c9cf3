using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using Welteren.Report.Query;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;
using WelterenMineralModel.Reporting.ExcelExport;
using PropertyCalculation;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Xunit;
using Models = Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Tests
{
    /// <summary>A measurement database filled by the host's reports-fill, shared by the report tests.</summary>
    public sealed class ReportsMeasurement : IDisposable
    {
        public const string Data = @"
mineral Chalcopyrite 4.2
mineral Pyrite 5.0
mineral Quartz 2.65
list Sulphides Cu-Fe-Sulphides Chalcopyrite Pyrite
list Sulphides Gangue Quartz
particle p1 100 40 3.4 340
grain p1 g1 Chalcopyrite 60 30
grain p1 g2 Quartz 40 25
contact g1 g2 10
contact g1 background 20
contact g2 background 15
particle p2 50 28 5.0 250
grain p2 g3 Pyrite 50 28
contact g3 background 28
particle p3 90 38 3.9 351
grain p3 g4 Chalcopyrite 30 20
grain p3 g5 Pyrite 30 20
grain p3 g6 Quartz 30 22
contact g4 g5 6
contact g5 g6 6
contact g4 background 14
contact g5 background 8
contact g6 background 16
";
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "reportstests-" + Guid.NewGuid().ToString("N"));

        public ReportsMeasurement()
        {
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, "measurement.txt");
            File.WriteAllText(file, Data);
            Assert.Equal(0, Host.Program.Main(new[] { "reports-fill", Folder, file }));
        }

        /// <summary>The particles of the measurement for one secondary list, as the report loader reads them.</summary>
        public SecondaryReportFactoryFactory Load(string listName)
        {
            var factory = Host.VerbsReports.MeasurementDb(Folder);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                var tileSetId = context.TileSets.Select(t => t.Id).First();
                var list = new ReportingDatabaseFactory(context).SecondaryLists.First(l => l.Name == listName);
                return new SecondaryReportFactoryFactory(context, tileSetId, list.Id);
            }
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }

    /// <summary>Jobs of 006 (liberation, locking, secondary lists) on a measurement database.</summary>
    public class ReportsTests : IClassFixture<ReportsMeasurement>
    {
        private readonly ReportsMeasurement _measurement;

        public ReportsTests(ReportsMeasurement measurement) => _measurement = measurement;

        private static SecondaryListEntryId Entry(ISecondaryParticles particles, string name) =>
            particles.SecondaryList.ReportingGroups.Values.Single(e => e.Name == name).Id;

        private static double[] WeightPercent(Models.HistogramNonLinear histogram) =>
            histogram.Y.Select(y => Math.Round(100 * y / histogram.Y.Sum(), 1)).ToArray();

        [Fact]
        public void LiberationByAreaAndPerimeterPerSecondaryListEntry()
        {
            var factory = _measurement.Load("Sulphides").LiberationFactory;
            factory.NumHistogramBins = 10;
            var report = factory.CalculateLiberation();

            var sulphides = Entry(report.SourceData, "Cu-Fe-Sulphides");
            // 378 g of Cu-Fe sulphide are 60% of p1's area, 400 g 2/3 of p3's, 250 g all of p2.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 67.9, 0, 0, 32.1 }, WeightPercent(report.Results[LiberationReportType.Area][sulphides]));
            // Free surface: 20 of p1's 35, 22 of p3's 38, all of p2's 28.
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 67.9, 0, 0, 0, 32.1 }, WeightPercent(report.Results[LiberationReportType.Perimeter][sulphides]));
            Assert.Equal(3, report.ProcessedParticles.Count);
        }

        [Fact]
        public void LockingSplitsLiberatedBinaryTernaryAndAssociations()
        {
            var report = _measurement.Load("None").LockingFactory.CalculateLocking();
            var area = report.Results[LiberationReportType.Area];
            Percentage Share(SecondaryListEntryId id, LockingLiberationCategory c) => area.Summary[id].Liberation[c];

            var pyrite = Entry(report.SourceData, "Pyrite");
            var chalcopyrite = Entry(report.SourceData, "Chalcopyrite");
            var quartz = Entry(report.SourceData, "Quartz");
            Assert.Equal(0.625, Share(pyrite, LockingLiberationCategory.Liberated).Value, 3);
            Assert.Equal(0.375, Share(pyrite, LockingLiberationCategory.TernaryLocked).Value, 3);
            Assert.Equal(2 / 3.0, Share(chalcopyrite, LockingLiberationCategory.BinaryLocked).Value, 3);
            Assert.Equal(2 / 3.0, area.LockingAssociationByMineral[chalcopyrite][quartz].Liberation[LockingLiberationCategory.BinaryLocked].Value, 3);
        }

        [Fact]
        public void SecondaryListMergesTouchingGrainsOfOneEntry()
        {
            var result = _measurement.Load("Sulphides").SecondaryListResult;
            var p3 = result.Particles.Cast<ReportingParticle>().Single(p => p.SourceParticle.AreaMicronsSquaredIncludingInternalVoids.Value == 90);
            var merged = p3.MergedGrains.Single(g => g.ReportingGroupInfo.Name == "Cu-Fe-Sulphides");

            Assert.Equal(2, merged.Grains.Count);
            Assert.Equal(34, merged.MergedPerimeter.Value, 6); // 20 + 20 less the 6 they share
            Assert.Equal(22, merged.FreeSurfacePerimeter.Value, 6);
            Assert.Equal(778, result.TotalWeightByMineral[Entry(result, "Cu-Fe-Sulphides")].Value, 6);
        }

        [Fact]
        public void LiberationSourceGivesOneHistogramRowPerEntry()
        {
            var report = _measurement.Load("Sulphides").LiberationFactory.CalculateLiberation();
            var source = new LiberationDenormalisedSource(report, LiberationReportType.Perimeter);

            var rows = source.GetHistogramRows("project", "tileset").ToList();

            Assert.Equal(new[] { "Cu-Fe-Sulphides", "Gangue" }, rows.Select(r => r.HeaderColumns.Last()));
            Assert.Equal(3 + 20, source.HeaderRow.Count);
            Assert.Equal(1.0, rows[1].Data.Y.Sum(), 6); // the shares of all the quartz weight
        }

        [Fact]
        public void ExcelStandInSavesTheLockingSheets()
        {
            var file = Path.Combine(_measurement.Folder, "locking.xlsx");
            Assert.Equal(0, Host.Program.Main(new[] { "reports-excel", _measurement.Folder, file, "Sulphides" }));

            using (var book = new ClosedXML.Excel.XLWorkbook(file))
            {
                var summary = book.Worksheet("Locking Summary Area%");
                Assert.Equal("BinaryLocked", summary.Cell(1, 5).GetString());
                Assert.Equal("Gangue", summary.Cell(3, 3).GetString());
                Assert.Equal(1.0, summary.Cell(3, 5).GetDouble(), 6);
                Assert.Equal("0.00%", summary.Cell(3, 5).Style.NumberFormat.Format);
                Assert.Equal("Cu-Fe-Sulphides", book.Worksheet("Locking Details Free Surface%").Cell(3, 4).GetString());
            }
        }

        private static MineralInfo Mineral(string name) => new MineralInfo(CompositionalRangeId.Create(Guid.NewGuid()), name, Densitygcm3.Create(3));

        [Fact]
        public void SecondaryListRejectsAMineralInTwoEntries()
        {
            var quartz = Mineral("Quartz");
            var list = new SecondaryList(SecondaryListId.CreateAnonymous(), "list");
            foreach (var name in new[] { "a", "b" })
            {
                var entry = new SecondaryListEntry(SecondaryListEntryId.CreateAnonymous(), name);
                entry.CompositionalRangesInEntry.Add(quartz.Id, quartz);
                list.ReportingGroups[entry.Id] = entry;
            }

            Assert.Throws<Exception>(() => { new SecondaryListResultFactory().CreateSecondaryListResult(list, new List<IParticleInfo>(), new ReportingParticleFactory()); });
        }

        [Fact]
        public void MergedGrainsNeedEveryMineralInTheList()
        {
            var grain = new GrainInfo(GrainId.CreateAnonymous(), Mineral("Pyrite"), AreaMicronsSquared.Create(1), LengthMicrons.Create(1));

            Assert.Throws<KeyNotFoundException>(() => new MergedGrainCalculator().FindMergedGrains(
                new Dictionary<CompositionalRangeId, ISecondaryListEntry>(), new Dictionary<GrainId, IClassificationGrain> { { grain.Id, grain } }));
        }

#pragma warning disable 612, 618 // entities built as the database loads them
        private static Models.CompositionalRange Range(string name)
        {
            var solidSolution = new Models.SolidSolution(name,
                new Models.Category(name, null, new Models.GroupingLevel { Name = "Group" }));
            var range = Models.CompositionalRange.CreateFullRange(name, System.Drawing.Color.Gray);
            range.SetSolidCompositionalRangeForTests(new Models.SolidSolutionCompositionalRangeDefinition(
                solidSolution, new List<Models.CompositionalRange> { range }));
            return range;
        }

        [Fact]
        public void LiberationServicesShareAreaAndFreeSurfaceButNotBordersWithinAMineral()
        {
            var background = Range("Background");
            var a = Range("A");
            var b = Range("B");
            var database = new MineralDatabase(
                new List<Models.ISolidSolution>(), new List<Models.SolidSolutionCompositionalRangeDefinition>(),
                new List<MineralDatabaseVariation>(), new Dictionary<string, double>(), System.Drawing.Color.Orange, 1.0,
                Rendario.Applications.WelterenMineral.BasicTypes.MineralId.Unclassified, background.SolidSolutionCompositionalRangeDefinition,
                Models.RecipeId.EmptyRecipeId,
                new List<Models.CompositionalRangeAssay>(), new List<Models.SumSpectrumMetadata>());
            LiberationData Grain(Models.CompositionalRange range, double area, params (Models.CompositionalRange, double)[] contacts) =>
                new LiberationData(new Models.Grain(), range, area,
                    contacts.Select(c => new AssociationData(c.Item1.GetTypeSafeId, c.Item2)).ToList());
            var grains = new List<LiberationData>
            {
                Grain(a, 20, (background, 12), (b, 6), (a, 4)),
                Grain(a, 10, (background, 8), (b, 4), (a, 4)),
                Grain(b, 10, (background, 10), (a, 10)),
            };

            var byArea = new LiberationByAreaCalculationService().Calculate(database, grains);
            var byPerimeter = new LiberationByPerimeterCalculationService().Calculate(database, grains);

            Assert.Equal(0.75, byArea[a.GetTypeSafeId], 9);
            Assert.Equal(2 / 3.0, byPerimeter[a.GetTypeSafeId], 9); // 20 free of 30; the 8 between the A grains is inside A
            Assert.Equal(0.5, byPerimeter[b.GetTypeSafeId], 9);
        }
#pragma warning restore 612, 618

        [Fact]
        public void EsdOfACircleIsItsDiameter()
        {
            Assert.Equal(6.0, new ESDCalculationService().Calculate(Math.PI * 9, 2 * Math.PI * 3), 9);
        }
    }
}
