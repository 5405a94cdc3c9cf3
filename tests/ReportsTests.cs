/*
 * Tests the mineralogy reports in two ways: by running host verbs against a shared measurement and
 * by calling the reporting classes directly. ReportsMeasurement fills one measurement database
 * through the host's reports-fill verb before any test in ReportsTests runs. The host-driven tests
 * then read that database and check the lines printed or the cells of the Excel workbook written.
 * Tests that need other data write their own files into subfolders of the fixture folder, which
 * the fixture's disposal deletes. The remaining tests build secondary lists, grains, liberation
 * data and mineral areas in memory and check the results of the calculators.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;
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
        /// <summary>
        /// Measurement text read by reports-fill. Each particle's last figure is its area times the
        /// figure before it: 100 * 3.4 = 340, 50 * 5.0 = 250, 90 * 3.9 = 351, 941 in all. Contacts
        /// give the shared border length between two grains, or between a grain and the background.
        /// The tests derive their expected values from these figures, so changing any figure
        /// changes several assertions.
        /// </summary>
        public const string Data = @"
recipe SulphideOre 1.0
stitch 400 300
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
roi 1 Whole
modal 1 Chalcopyrite 90
modal 1 Pyrite 80
modal 1 Quartz 70
";
        /// <summary>
        /// A fresh folder for each fixture instance, so test runs never share or collide over
        /// files.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "reportstests-" + Guid.NewGuid().ToString("N"));

        /// <summary>The mineral database the mineralogy reports weigh with (a reference file).</summary>
        public string Minerals => Path.Combine(Folder, "minerals.json");

        /// <summary>
        /// Filling runs in a child process and must finish before the minerals file is written, so
        /// each test sees both files.
        /// </summary>
        public ReportsMeasurement()
        {
            // The folder must exist before the measurement text is written into it.
            Directory.CreateDirectory(Folder);
            var file = Path.Combine(Folder, "measurement.txt");
            File.WriteAllText(file, Data);
            // reports-fill builds the measurement database inside Folder from the text file just
            // written.
            Run("reports-fill", Folder, file);
            // JSON with single-quoted strings. Each solid solution has one end member of the same
            // name, so mineral, solid solution and range names all coincide.
            File.WriteAllText(Minerals, @"{ 'unclassifiedColour': '#FFC000', 'unclassifiedDensity': 1.0,
  'minerals': [
    { 'name': 'Quartz', 'class': 'Silicates', 'group': 'Silica', 'formula': 'SiO2', 'colour': '#C0C0FF', 'density': 2.65 },
    { 'name': 'Pyrite', 'class': 'Sulphides', 'group': 'Pyrite group', 'formula': 'FeS2', 'colour': '#FFD700', 'density': 5.0 },
    { 'name': 'Chalcopyrite', 'class': 'Sulphides', 'group': 'Chalcopyrite group', 'formula': 'CuFeS2', 'colour': '#FF8000', 'density': 4.2 } ],
  'solidSolutions': [
    { 'name': 'Quartz', 'endMembers': [ 'Quartz' ], 'colour': '#C0C0FF', 'formula': 'SiO2' },
    { 'name': 'Pyrite', 'endMembers': [ 'Pyrite' ], 'colour': '#FFD700', 'formula': 'FeS2' },
    { 'name': 'Chalcopyrite', 'endMembers': [ 'Chalcopyrite' ], 'colour': '#FF8000', 'formula': 'CuFeS2' } ] }");
        }

        /// <summary>
        /// Runs a host verb in a child process (the database layer's one-per-process set-up stays
        /// out of the test process) and gives its output lines.
        /// </summary>
        public static string[] Run(params string[] args)
        {
            // Starts host.exe from the test output directory under mono, wrapping each argument in
            // double quotes so that paths containing spaces arrive as single arguments.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                // Redirecting the streams needs UseShellExecute off.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The using block disposes the process handle once its output has been read.
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to its end.
                // Reading both streams synchronously could block if the child fills the error pipe
                // while the test waits on output.
                var error = process.StandardError.ReadToEndAsync();
                // Reading to the end returns only once the child closes its output stream.
                var output = process.StandardOutput.ReadToEnd();
                // Exit code is available only after WaitForExit.
                process.WaitForExit();
                // A non-zero exit fails the calling test, with everything the child printed as the
                // failure message.
                Assert.True(process.ExitCode == 0, output + error.Result);
                // Empty lines are dropped and carriage returns trimmed, so tests can compare whole
                // lines and index them without caring about the platform's line endings.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            }
        }

        /// <summary>
        /// Recursive delete also removes the subfolders the tests create (regions, classified,
        /// empty).
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }

    /// <summary>Jobs of 006 (liberation, locking, secondary lists) on a measurement database.</summary>
    public class ReportsTests : IClassFixture<ReportsMeasurement>
    {
        /// <summary>
        /// One fixture instance is shared by every test in this class, so reports-fill runs once.
        /// Tests must not change the base database.
        /// </summary>
        private readonly ReportsMeasurement _measurement;

        /// <summary>
        /// xUnit passes in the class fixture through this constructor.
        /// </summary>
        public ReportsTests(ReportsMeasurement measurement) => _measurement = measurement;

        /// <summary>
        /// Ten bins of the Sulphides list, per entry. Cu-Fe weights: p1's g1 252 g, p3's g4 + g5
        /// 126 + 150 = 276 g, p2's g3 250 g, 778 g in all. p1 (60% of its area) and p3 (60 of 90
        /// um^2) fall in the 60-70% bin: 528 / 778 = 67.9. p2 is fully liberated: 250 / 778 = 32.1.
        /// </summary>
        [Fact]
        public void LiberationByAreaAndPerimeterPerSecondaryListEntry()
        {
            // Arguments after the folder are the secondary list name and the bin count.
            var lines = ReportsMeasurement.Run("reports-liberation", _measurement.Folder, "Sulphides", "10");

            // 378 g of Cu-Fe sulphide are 60% of p1's area, 400 g 2/3 of p3's, 250 g all of p2.
            Assert.Contains("Area Cu-Fe-Sulphides: 0 0 0 0 0 0 67.9 0 0 32.1", lines);
            // Free surface: 20 of p1's 35, 22 of p3's 38, all of p2's 28.
            Assert.Contains("Perimeter Cu-Fe-Sulphides: 0 0 0 0 0 67.9 0 0 0 32.1", lines);
            // The first line reports the particle count before the per-entry histograms.
            Assert.StartsWith("particles 3,", lines[0]);
        }

        /// <summary>
        /// Pyrite lies in p2 alone (50 um^2, liberated) and in p3 with chalcopyrite and quartz (30
        /// um^2, ternary): 50 / 80 = 62.5 and 30 / 80 = 37.5.
        /// </summary>
        [Fact]
        public void LockingSplitsLiberatedBinaryTernaryAndAssociations()
        {
            var lines = ReportsMeasurement.Run("reports-locking", _measurement.Folder);

            // Chalcopyrite sits with quartz only in p1 (60 um^2) and with two other minerals in p3
            // (30 um^2): 60 / 90 = 66.7 binary and 33.3 ternary.
            Assert.Contains("Area Pyrite: Liberated=62.5 BinaryLocked=0 TernaryLocked=37.5 ComplexLocked=0", lines);
            Assert.Contains("Area Chalcopyrite: Liberated=0 BinaryLocked=66.7 TernaryLocked=33.3 ComplexLocked=0", lines);
            // The per-association line keeps the binary share but gives a different ternary share
            // from the overall chalcopyrite line.
            Assert.Contains("Area Chalcopyrite with Quartz: Liberated=0 BinaryLocked=66.7 TernaryLocked=11.5 ComplexLocked=0", lines);
        }

        /// <summary>
        /// Grains of minerals in the same list entry that share a contact count as one grain. Their
        /// perimeter loses the shared border, and only background contacts count as free surface
        /// (14 + 8 = 22).
        /// </summary>
        [Fact]
        public void SecondaryListMergesTouchingGrainsOfOneEntry()
        {
            var lines = ReportsMeasurement.Run("reports-secondary-lists", _measurement.Folder, "Sulphides");

            // Entries are printed in the order the measurement text lists them, each with its
            // minerals in brackets.
            Assert.Contains("list Sulphides: Cu-Fe-Sulphides (Chalcopyrite Pyrite), Gangue (Quartz)", lines);
            // In p3 chalcopyrite and pyrite touch: one merged grain, 20 + 20 less the 6 they share.
            Assert.Contains(lines, l => l.StartsWith("particle 90 um^2: Cu-Fe-Sulphides 2 grain(s) 60 um^2, perimeter 34 um, free surface 22 um"));
            // Entry areas 60 + 50 + 60 = 170 um^2, and weights 252 + 250 + 276 = 778 g.
            Assert.Contains("total Cu-Fe-Sulphides: 170 um^2, 778 g", lines);
        }

        /// <summary>
        /// Fills a second database in a subfolder instead of changing the shared one. The text
        /// appends region 0, region 2 and a fiducial record to the shared data.
        /// </summary>
        [Fact]
        public void AggregateReportWritesEverySheetFromTheMeasurement()
        {
            // The whole measurement (region 0) beside the regions Whole and Left; Left has no pyrite. Grains need the X-ray data file.
            var folder = Path.Combine(_measurement.Folder, "regions");
            // The extra records are appended after the shared data, so the regions and the
            // fiducial are added to the same particles.
            var file = Path.Combine(_measurement.Folder, "regions.txt");
            File.WriteAllText(file, ReportsMeasurement.Data + "roi 0 Measurement\nmodal 0 Chalcopyrite 100\nmodal 0 Pyrite 100\nmodal 0 Quartz 50\n" +
                "roi 2 Left\nmodal 2 Chalcopyrite 30\nmodal 2 Quartz 10\nfiducial F1 1.5 2.5 0.1 0 0\n");
            // Filling goes into the subfolder, so the shared measurement stays as it was.
            ReportsMeasurement.Run("reports-fill", folder, file);
            // A minimal EMSA spectrum file with four channels.
            File.WriteAllText(file + ".msa", "#FORMAT : EMSA/MAS Spectral Data File\n#NPOINTS : 4\n#XPERCHAN : 0.01\n#BEAMKV : 20\n#SPECTRUM :\n1, 2, 3, 4\n#ENDOFDATA :\n");
            // Converts the spectrum into the X-ray data file inside the new measurement folder.
            ReportsMeasurement.Run("xray-file", Path.Combine(folder, "XRayData.isdx"), file + ".msa");
            // The workbook is written inside the subfolder, which fixture disposal deletes.
            var report = Path.Combine(folder, "report.xlsx");
            // Arguments are the measurement folder, the minerals file, the output workbook and the
            // secondary list name.
            var lines = ReportsMeasurement.Run("reports-excel", folder, _measurement.Minerals, report, "Sulphides");

            // The last line the host prints is the progress message at 100.
            Assert.Equal("progress 100", lines.Last()); // saved, then opened (Process.Start) without error
            // The workbook is opened with ClosedXML to read back the sheets and cells.
            using (var book = new ClosedXML.Excel.XLWorkbook(report))
            {
                // The sheets must appear in exactly this order.
                Assert.Equal(new[] { "Modal Mineralogy Area", "Modal Mineralogy Weight", "Elemental Assay", "Deportment", "Deportment Pivot Table",
                    "Particle Size Distribution 1", "Grain Size Distribution", "Liberation Area%", "Locking Summary Area%", "Locking Details Area%",
                    "Liberation Free Surface%", "Locking Summary Free Surface%", "Locking Details Free Surface%", "Sample Properties", "Fiducial Data",
                    "Measurement Summary" }, book.Worksheets.Select(w => w.Name));
                // Each value under its own region; Left's missing pyrite an empty cell. Measurement: 100:100:50.
                var modal = book.Worksheet("Modal Mineralogy Area");
                // Region columns are headed by name with the unit: Left, Measurement, Whole.
                Assert.Equal(new[] { "", "Left (Area%)", "Measurement (Area%)", "Whole (Area%)" }, Enumerable.Range(1, 4).Select(c => modal.Cell(1, c).GetString()));
                // Measurement pyrite is 100 of 250 = 40%, and Whole pyrite is 80 of 240 = 33.33%.
                // Left has no pyrite, so its cell is empty rather than zero.
                Assert.Equal(new[] { "Pyrite", "", "40", "33.3333333333333" }, Enumerable.Range(1, 4).Select(c => modal.Cell(3, c).GetString()));
                // Row 2 holds quartz; Left is 30 + 10 = 40 in all, of which quartz is 10.
                Assert.Equal("25", modal.Cell(2, 2).GetString()); // Left's quartz: 10 of 40
                // Particles by equivalent circle diameter: p2 (7.98 um, 250 g) of 941 g, then p3 and p1 (10.7, 11.28 um).
                var particles = book.Worksheet("Particle Size Distribution 1");
                // p2's 250 g as a percentage of the 941 g total.
                Assert.Equal(250 / 9.41, particles.Cell(2, 5).GetDouble(), 6);
                // Chalcopyrite grains g4 (30 um^2, 6.18 um, 126 g) and g1 (60 um^2, 8.74 um, 252 g).
                var grains = book.Worksheet("Grain Size Distribution");
                // Row 2 of the grain size sheet holds the chalcopyrite grains.
                Assert.Equal("Chalcopyrite", grains.Cell(2, 4).GetString());
                // Of the 378 g of chalcopyrite grains, g4's 126 g is 33.333% and g1's 252 g is
                // 66.667%, with an empty size class between them.
                Assert.Equal(new[] { 33.333, 0, 66.667 }, Enumerable.Range(5, 3).Select(c => Math.Round(grains.Cell(2, c).GetDouble(), 3)));
                // Column 5 holds the fiducial's second coordinate, 2.5.
                Assert.Equal(2.5, book.Worksheet("Fiducial Data").Cell(2, 5).GetDouble());
                // Locking at the level of the Sulphides list entries.
                var summary = book.Worksheet("Locking Summary Area%");
                Assert.Equal("BinaryLocked", summary.Cell(1, 5).GetString());
                // Row 3 of the locking summary holds the Gangue entry.
                Assert.Equal("Gangue", summary.Cell(3, 3).GetString());
                // Quartz grains touch only Cu-Fe-Sulphides grains (p1, p3), so at list level all
                // gangue is binary locked.
                Assert.Equal(1.0, summary.Cell(3, 5).GetDouble(), 6);
                // The liberation sheet by free surface, again per list entry.
                var liberation = book.Worksheet("Liberation Free Surface%");
                // Row 3 of the liberation sheet also holds the Gangue entry.
                Assert.Equal("Gangue", liberation.Cell(3, 3).GetString());
                // p1's quartz has 15 of 35 background contact length and p3's 16 of 38, both
                // between 0.40 and 0.45. Bin columns start at 4, each 0.05 wide, so this bin is
                // the ninth, column 12.
                Assert.Equal(1.0, liberation.Cell(3, 3 + 9).GetDouble(), 6); // all the quartz in the 0.40-0.45 bin
            }
        }

        /// <summary>
        /// The host finds its appsettings.json under XDG_DATA_HOME. The variable is pointed at a
        /// test folder holding an empty settings file and restored in finally, so other tests see
        /// the original value.
        /// </summary>
        [Fact]
        public void AggregateReportOfAClassifiedMeasurementWeighsWithTheMineralsItWasClassifiedWith()
        {
            // 30 quartz and 10 calcite points in rows of 10, points 5 and 35 long-count acquisitions, classified against a recipe of the
            // reference database (with the program's settings where the installer puts them).
            var dir = Path.Combine(_measurement.Folder, "classified");
            // One database path serves as the reference database for synthesising, recipe loading,
            // classification and the report.
            var reference = Path.Combine(dir, "ref.db");
            // The original value is saved here so that finally can restore it.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Directory.CreateDirectory(Path.Combine(dir, "data", "Brimerel Scientific Nanomin"));
            File.WriteAllText(Path.Combine(dir, "data", "Brimerel Scientific Nanomin", "appsettings.json"), "{}");
            // The host reads the variable from its environment, and the child processes started
            // below inherit it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            try
            {
                // Writes a synthetic spectrum for each composition given as element=weight% pairs.
                ReportsMeasurement.Run("mineral-synthesize", reference, "Si=46.74,O=53.26", Path.Combine(dir, "qz.msa"));
                ReportsMeasurement.Run("mineral-synthesize", reference, "Ca=40.04,C=12.00,O=47.96", Path.Combine(dir, "cc.msa"));
                // Builds the recipe Lime from the two minerals just synthesised.
                ReportsMeasurement.Run("recipe-load", reference, "Lime", "Quartz", "Calcite");
                // Forty points from the two spectra, 10 per row, with points 5 and 35 acquired as
                // long counts. Fields 2 and 4 of the host's last output line are passed on to
                // later verbs.
                var made = ReportsMeasurement.Run(new[] { "measurement-make", Path.Combine(dir, "s.mapsproj") }.Concat(Enumerable.Repeat(Path.Combine(dir, "qz.msa"), 30))
                    .Concat(Enumerable.Repeat(Path.Combine(dir, "cc.msa"), 10)).Concat(new[] { "--width", "10", "--long", "5,35" }).ToArray()).Last().Split(' ');
                // Classifies the measurement against the Lime recipe in the reference database.
                ReportsMeasurement.Run("measurement-classify", reference, Path.Combine(dir, "s.mapsproj"), made[2], "Lime");
                var report = Path.Combine(dir, "report.xlsx");

                // Backslashes in the printed path become forward slashes so the path resolves on
                // this platform. --tables selects the table sheets such as GSD Data.
                Assert.Equal("progress 100", ReportsMeasurement.Run("reports-excel", made[4].Replace('\\', '/'), reference, report, "--tables").Last());

                // The workbook is opened after the host has finished writing it.
                using (var book = new ClosedXML.Excel.XLWorkbook(report))
                {
                    // Finds the single cell holding the title on a sheet and reads the number in
                    // the cell to its right. The title must appear exactly once on that sheet.
                    double Right(string sheet, string title) => book.Worksheet(sheet).CellsUsed().Single(c => c.GetString() == title).CellRight().GetDouble();
                    // 30 of the 40 points are quartz, giving 75% by area.
                    Assert.Equal(75, Right("Modal Mineralogy Area", "Quartz"), 6);
                    // Weight percentage is area times density: 79.5 / (79.5 + 27.1) = 74.58.
                    Assert.Equal(100 * 30 * 2.65 / (30 * 2.65 + 10 * 2.71), Right("Modal Mineralogy Weight", "Quartz"), 6);
                    // Carbon is 12% of calcite's weight, scaled by calcite's weight share of the
                    // sample.
                    Assert.Equal(12.0 * 10 * 2.71 / (30 * 2.65 + 10 * 2.71), Right("Elemental Assay", "C"), 6); // calcite's carbon
                    // Each grain's long-count spectrum, beside the workbook, named in its row.
                    var grains = book.Worksheet("GSD Data");
                    // Locates the Filename column by its header, then skips that header cell and
                    // reads the file paths below it.
                    var files = grains.Column(grains.CellsUsed().Single(c => c.GetString() == "Filename").Address.ColumnNumber).CellsUsed().Skip(1).Select(c => c.GetString().Replace('\\', '/')).ToList();
                    // Each spectrum lies in a folder named after its grain's mineral: one calcite,
                    // one quartz.
                    Assert.Equal(new[] { "Calcite", "Quartz" }, files.Select(f => Path.GetFileName(Path.GetDirectoryName(f))).OrderBy(n => n));
                    // Every spectrum file named in the sheet must exist on disk.
                    Assert.All(files, f => Assert.True(File.Exists(f), f));
                }

                // Its bulk mineralogy weighs with the same minerals; the grains from its X-ray data file: three rows of quartz, one of calcite.
                var bulk = ReportsMeasurement.Run("bulk-mineralogy", made[4].Replace('\\', '/'), reference);
                // Area% then Wt%, matching the figures the workbook gave.
                Assert.Contains("  Quartz: 75 / 74.58", bulk);
                // The header line counts the grains read from the X-ray data file and names their
                // columns.
                Assert.Contains("grains 2: mineral, area um2, ECD, long axis, ellipse minor axis", bulk);
            }
            finally
            {
                // Restored even when an assertion fails, since later tests and other host runs
                // read this variable.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        /// <summary>
        /// Arguments are the pixel size, the pixel count and the outline points.
        /// </summary>
        [Fact]
        public void SizesOfASquareOutline()
        {
            // A 10x10-pixel square at 0.5 um per pixel, its outline with two extra points on its sides.
            var lines = ReportsMeasurement.Run("reports-sizes", "0.5", "100", "0,0", "5,0", "9,0", "9,9", "0,9", "0,4");

            // 100 pixels at 0.25 um^2 each give 25 um^2. The outline's four 9-pixel sides give 36
            // pixels, or 18 um.
            Assert.Equal("area 25 um^2, perimeter 18 um, ESD 22.222", lines[0]);
            // Circle of 25 um^2; the long axis is the diagonal (9 * sqrt 2 pixels); ellipse of that axis and area.
            Assert.Equal("equivalent circle 5.642 um, equivalent ellipse minor axis 5.002 um, long axis 6.364 um", lines[1]);
            // The hull drops 5,0 and 0,4 because they lie on straight sides.
            Assert.Equal("convex hull 0,0 9,0 9,9 0,9", lines[2]);
        }

        [Fact]
        public void SummaryReadsTheTileSetRecipeAndCounts()
        {
            // Reads the shared measurement's tile set, recipe and counts.
            var lines = ReportsMeasurement.Run("reports-summary", _measurement.Folder);

            Assert.Contains("Recipe Name: SulphideOre", lines);
            Assert.Contains("Width (pixels): 400", lines);
            Assert.Contains("# Classified Particles: 3", lines);
            // Grains are counted with the background grain added to the six in the text.
            Assert.Contains("# Grains: 7", lines); // six and the background grain
            Assert.Contains("Stage X Left_top: 0", lines); // no stage positions stored
        }

        [Fact]
        public void MetadataFlagsAMeasurementWhoseGrainsHaveNoSvgData()
        {
            var lines = ReportsMeasurement.Run("reports-metadata", _measurement.Folder);

            // The first line is the check result, before the description and the lists.
            Assert.Equal("result ProjectIsMissingSvgData", lines[0]);
            Assert.EndsWith(": SEM 20 kV EDS, recipe SulphideOre, modal records 0", lines[1]);
            // Besides the list from the text, the database holds the None and standard lists.
            Assert.Equal(new[] { "list None", "list standard", "list Sulphides" }, lines.Skip(2).OrderBy(l => l));
        }

        [Fact]
        public void MineralogyOfARegionGivesAreaWeightAssayAndDeportment()
        {
            // Arguments are the measurement folder and the minerals file; by default reporting is
            // at mineral level.
            var lines = ReportsMeasurement.Run("reports-mineralogy", _measurement.Folder, _measurement.Minerals);

            // Region 'Whole': 90, 80, 70 of chalcopyrite, pyrite, quartz; weights 378 + 400 + 185.5 = 963.5.
            Assert.Equal("  Quartz: 29.17", lines[Array.IndexOf(lines, "Whole (Area%):") + 1]);
            // Pyrite's 400 g of 963.5 g, the second line under the weight heading.
            Assert.Equal("  Pyrite: 41.52", lines[Array.IndexOf(lines, "Whole (Wt%):") + 2]);
            // Copper is reported as a share of the whole sample.
            Assert.Contains("  Cu: 13.59", lines); // 39.23% chalcopyrite, 34.6% of it copper
            // 963.5 g over 240 um^2 = 4.01.
            Assert.Contains("  Sample Density: 4.01", lines);
            // Iron deportment: pyrite carries 0.618 of the sample's iron.
            Assert.Contains("  Pyrite Fe 0.618", lines);
        }

        [Fact]
        public void MineralogyAtAnotherLevelAndForOneElement()
        {
            // Type selects the group level, and O restricts the element deportment to oxygen.
            var lines = ReportsMeasurement.Run("reports-mineralogy", _measurement.Folder, _measurement.Minerals, "Type", "O");

            // Groups in place of minerals: 90 of 240 um^2 chalcopyrite; all the oxygen is in the quartz.
            Assert.Equal("  Chalcopyrite group: 37.5", lines[Array.IndexOf(lines, "Whole (Area%):") + 3]);
            // The last two lines give the single element's deportment by group.
            Assert.Equal(new[] { "Whole Mineral (Element O):", "  Silica 100" }, lines.Skip(lines.Length - 2));
        }

        [Fact]
        public void MineralogyRefusesAnElementNotInTheMeasurement()
        {
            // WebTestUtils.Host returns the exit code and output instead of asserting success, so
            // a failing run can be checked.
            var (code, output) = WebTestUtils.Host("reports-mineralogy", _measurement.Folder, _measurement.Minerals, "Type", "Zn");

            Assert.Equal(1, code);
            Assert.Equal("Zn is not in the measurement", output.Trim());
        }

        /// <summary>
        /// Each call makes a new id, so two minerals with one name are still distinct. The density
        /// of 3 is arbitrary for these tests.
        /// </summary>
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

            // Assert.Throws needs exactly Exception, not a subclass. The particle list is empty,
            // so the check does not depend on particles.
            Assert.Throws<Exception>(() => { new SecondaryListResultFactory().CreateSecondaryListResult(list, new List<IParticleInfo>(), new ReportingParticleFactory()); });
        }

        /// <summary>
        /// The grain's mineral has no entry in the map passed in, so the lookup throws
        /// KeyNotFoundException.
        /// </summary>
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
            // Background is passed to the database as its background definition, so contacts with
            // it count as free surface.
            var background = Range("Background");
            var a = Range("A");
            var b = Range("B");
            // A database with no minerals; only the background definition matters to these
            // services.
            var database = new MineralDatabase(
                new List<Models.ISolidSolution>(), new List<Models.SolidSolutionCompositionalRangeDefinition>(),
                new List<MineralDatabaseVariation>(), new Dictionary<string, double>(), System.Drawing.Color.Orange, 1.0,
                Rendario.Applications.WelterenMineral.BasicTypes.MineralId.Unclassified, background.SolidSolutionCompositionalRangeDefinition,
                Models.RecipeId.EmptyRecipeId,
                new List<Models.CompositionalRangeAssay>(), new List<Models.SumSpectrumMetadata>());
            // Each contact is a neighbouring range and a shared border length.
            LiberationData Grain(Models.CompositionalRange range, double area, params (Models.CompositionalRange, double)[] contacts) =>
                new LiberationData(new Models.Grain(), range, area,
                    contacts.Select(c => new AssociationData(c.Item1.GetTypeSafeId, c.Item2)).ToList());
            // A's contacts are background 20, B 10 and A 8 in all; B's are background 10 and A 10.
            var grains = new List<LiberationData>
            {
                Grain(a, 20, (background, 12), (b, 6), (a, 4)),
                Grain(a, 10, (background, 8), (b, 4), (a, 4)),
                Grain(b, 10, (background, 10), (a, 10)),
            };

            // Both services get the same database and grains; each returns a value per range id.
            var byArea = new LiberationByAreaCalculationService().Calculate(database, grains);
            var byPerimeter = new LiberationByPerimeterCalculationService().Calculate(database, grains);

            Assert.Equal(0.75, byArea[a.GetTypeSafeId], 9);
            // B counts 10 free of 20.
            Assert.Equal(2 / 3.0, byPerimeter[a.GetTypeSafeId], 9); // 20 free of 30; the 8 between the A grains is inside A
            Assert.Equal(0.5, byPerimeter[b.GetTypeSafeId], 9);
        }
#pragma warning restore 612, 618

        [Fact]
        public void EsdOfACircleIsItsDiameter()
        {
            // A circle of radius 3: area 9π, perimeter 6π, diameter 6.
            Assert.Equal(6.0, new ESDCalculationService().Calculate(Math.PI * 9, 2 * Math.PI * 3), 9);
        }

        /// <summary>
        /// Only b records the contact with a. The merged perimeter 8 + 10 - 2 = 16 subtracts the
        /// shared border once.
        /// </summary>
        [Fact]
        public void MergedGrainsTakeAGrainOnlyPointedAtOnce()
        {
            var pyrite = Mineral("Pyrite");
            var entry = new SecondaryListEntry(SecondaryListEntryId.CreateAnonymous(), "Sulphides");
            var a = new GrainInfo(GrainId.CreateAnonymous(), pyrite, AreaMicronsSquared.Create(4), LengthMicrons.Create(8));
            var b = new GrainInfo(GrainId.CreateAnonymous(), pyrite, AreaMicronsSquared.Create(6), LengthMicrons.Create(10));
            // The association goes one way: b to a, 2 um long.
            b.AddGrainAssociations(new GrainAssociationInfo(a.Id, LengthMicrons.Create(2)));

            var merged = new MergedGrainCalculator().FindMergedGrains(
                new Dictionary<CompositionalRangeId, ISecondaryListEntry> { { pyrite.Id, entry } },
                new Dictionary<GrainId, IClassificationGrain> { { a.Id, a }, { b.Id, b } }).Single();

            // Merged area is 4 + 6 = 10.
            Assert.Equal(10, merged.Area.Value);
            Assert.Equal(16, merged.MergedPerimeter.Value);
        }

        /// <summary>
        /// AddToTotal sums into the dictionary. The first WeightGrams stored must keep its value of
        /// 1 after the second is added.
        /// </summary>
        [Fact]
        public void TotalsLeaveTheFirstWeightAddedAlone()
        {
            var first = WeightGrams.Create(1);
            var totals = new Dictionary<SecondaryListEntryId, WeightGrams>();
            var id = SecondaryListEntryId.CreateAnonymous();

            totals.AddToTotal(id, first);
            totals.AddToTotal(id, WeightGrams.Create(2));

            Assert.Equal(3, totals[id].Value);
            Assert.Equal(1, first.Value);
        }

        [Fact]
        public void SummaryOfADatabaseWithoutATileSetIsUnknown()
        {
            // db-migrate creates an empty database in a new folder, with no tile set in it.
            var folder = Path.Combine(_measurement.Folder, "empty");
            ReportsMeasurement.Run("db-migrate", Path.Combine(folder, "XRayData.db"));

            var lines = ReportsMeasurement.Run("reports-summary", folder);

            Assert.Equal("tileset Unknown", lines[0]);
            Assert.Contains("Recipe Name: Unknown", lines);
        }

        [Fact]
        public void ParticleInscribedCircleDiameterIsTwiceTheCentroidsDistanceFromTheOutline()
        {
            // A 10x10-pixel square at 0.5 um per pixel: its centroid 5,5 lies 5 pixels from the middle of each side.
            var outline = new[] { new System.Drawing.Point(0, 0), new System.Drawing.Point(5, 0), new System.Drawing.Point(10, 0), new System.Drawing.Point(10, 5),
                new System.Drawing.Point(10, 10), new System.Drawing.Point(5, 10), new System.Drawing.Point(0, 10), new System.Drawing.Point(0, 5) };
            // Bounds of 11 x 11 pixels cover outline coordinates 0 to 10.
            var bounds = new System.Drawing.Rectangle(0, 0, 11, 11);
            var particle = new Models.Particle(Guid.NewGuid(), bounds, new List<Models.ParticleFragment> { new Models.ParticleFragment(bounds, new byte[11, 11, 1], new byte[11, 11, 1], outline) });
            // Pixel size 0.5 um, so the centroid's 5-pixel distance to the nearest side gives a
            // 2.5 um radius and a 5 um diameter.
            var calculator = new WelterenMineralModel.Reporting.PropertyCalculatorFactory().Create(null, new LiberationByAreaCalculationService(), new LiberationByPerimeterCalculationService(),
                new ESDCalculationService(), WelterenMineralModel.MineralDatabase.PixelPereimeterStageCoordinateCalculator.CreateAnonymous(), 0.5);

            // The calculator writes its results into particle.PropertyData.
            calculator.Calculate(particle, 121, 121);

            Assert.Equal(5.0, particle.PropertyData.MaximumInscribedCircleDiameterMicrons.Value, 6);
        }

        [Fact]
        public void SampleDensityLeavesTheUnmeasuredAreaOut()
        {
            // Loads the same reference file the host reports use.
            var db = Host.MineralReferenceFile.Load(_measurement.Minerals).Database;
            CompositionalRangeEntry Range(string name) => db.CompositionalRangesById.Values.Single(r => r.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange] == name);
            // A range entry under the Unmeasured id, with no names, colours or assay.
            var unmeasured = new CompositionalRangeEntry(SolidSolutionCompositionalRangeId.Unmeasured, new Dictionary<MineralDatabaseHierarchy.ReportingLevel, string>(),
                new Dictionary<MineralDatabaseHierarchy.ReportingLevel, System.Drawing.Color>(), new Dictionary<string, CustomMineralProperty>(),
                new Dictionary<Rendario.Applications.WelterenMineral.Utils.QSUtils.QSElement, double>(), 0, 0);
            // The unmeasured 40 is left out of the density: (200 + 53) / 60 ≈ 4.217.
            var area = new WelterenMineralModel.SampleProperties.BulkMineralArea(new Dictionary<CompositionalRangeEntry, double> { { Range("Pyrite"), 40 }, { Range("Quartz"), 20 }, { unmeasured, 40 } });

            var density = new WelterenMineralModel.Reporting.PropertiesDataGridColumnSource(area, db, "region").GetSampleDensity();

            Assert.Equal((40 * 5.0 + 20 * 2.65) / 60, density, 9);
        }

        [Fact]
        public void DeportmentGivesTheElementsMassShareOfTheSample()
        {
            // Loads the same reference file the host reports use.
            var db = Host.MineralReferenceFile.Load(_measurement.Minerals).Database;
            CompositionalRangeEntry Range(string name) => db.CompositionalRangesById.Values.Single(r => r.Name[MineralDatabaseHierarchy.ReportingLevel.CompositionalRange] == name);
            // Reads a mineral's iron fraction from its elemental assay.
            double Iron(string name) => Range(name).ElementalAssay.Single(a => a.Key.Symbol == "Fe").Value;
            var area = new WelterenMineralModel.SampleProperties.BulkMineralArea(new Dictionary<CompositionalRangeEntry, double> { { Range("Pyrite"), 40 }, { Range("Chalcopyrite"), 20 }, { Range("Quartz"), 40 } });
            // Weights are area times density, 390 in all.
            var weight = new WelterenMineralModel.SampleProperties.BulkMineralWeight(area, db);
            var iron = Range("Pyrite").ElementalAssay.Keys.Single(e => e.Symbol == "Fe");

            // ElementMass is the iron's mass share of the whole sample weight.
            var deportment = new Welteren.Report.Calculations.DeportmentFactory().CalculateForElement(weight, iron);

            // Weights 40 * 5.0, 20 * 4.2 and 40 * 2.65 of 390: the iron of the pyrite and the chalcopyrite in it.
            Assert.Equal((200 * Iron("Pyrite") + 84 * Iron("Chalcopyrite")) / 390, deportment.ElementMass, 9);
        }
    }
}
