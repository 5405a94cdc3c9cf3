using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Welteren.Report.Query;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;
using WelterenMineralModel.ExcelIO;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Reporting;
using WelterenMineralModel.Reporting.ExcelExport;
using WelterenMineralModel.SampleProperties;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Welteren.Report.Calculations;

namespace Host
{
    /// <summary>
    /// The report calculation jobs (parts 006, 029 and 023/Reporting) on a measurement database
    /// (FOLDER/XRayData.db, made by the database part's code from the reference database).
    /// </summary>
    public static class VerbsReports
    {
        public static IXRayDbContextFactory MeasurementDb(string folder, bool create = false)
        {
            VerbsDatabase.UseSQLite();
            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            if (create)
            {
                // A new measurement starts from the reference database compiled into the program, then migrates.
                VerbsDatabase.MeasurementFactory(Path.Combine(folder, factories.DefaultDatabaseFilename),
                    XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData).MigrateToLatest();
            }
            return factories.CreateFactoryForMeasurementDb(Path.GetFullPath(folder));
        }

        private static void Execute(DbConnection db, string sql, params object[] values)
        {
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.Add(new SQLiteParameter("@p" + i, values[i]));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes a measurement's minerals, particles, grains, contacts and secondary lists from a
        /// text file, one record a line (what the acquisition and classification write):
        ///   mineral NAME DENSITY
        ///   list LIST ENTRY MINERAL...
        ///   particle NAME AREA PERIMETER DENSITY WEIGHT
        ///   grain PARTICLE NAME MINERAL AREA PERIMETER
        ///   contact GRAIN GRAIN|background LENGTH
        ///   roi NUMBER NAME
        ///   modal ROI MINERAL AREA
        ///   recipe NAME DENSITY             (the recipe the measurement was classified with; DENSITY of unclassified)
        ///   stitch WIDTH HEIGHT             (the stitched image's size in pixels)
        ///   fiducial NAME X Y Z R T         (a fiducial's stage position)
        /// Minerals get the ids the mineral reference data gives a solid solution of that name with
        /// its full compositional range.
        /// </summary>
        [Verb("reports-fill", "FOLDER FILE  create FOLDER/XRayData.db and write the minerals, particles, grains, contacts and secondary lists of FILE")]
        static int ReportsFill(string[] args)
        {
            var factory = MeasurementDb(args[0], true);
            var ids = new Dictionary<string, Guid>();
            var densities = new Dictionary<string, double>();
            Guid Id(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = Guid.NewGuid();
            double D(string text) => double.Parse(text, CultureInfo.InvariantCulture);
            var tileSetId = Guid.NewGuid();
            using (var context = factory.Connect(DbConnectMode.Write))
            {
                var db = (DbConnection)context.DbConnection;
                if (db.State != ConnectionState.Open)
                    db.Open();
                Execute(db, "INSERT INTO TileSets (Id, SemType, BeamVoltageKeV, XRayDetectorModel, PixelSizeMicrons, SampleType) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    tileSetId, "SEM", 20.0, "EDS", 1.0, SampleType.Mineral.ToString());
                // The acquisition's (external) id of the tile set, as the project search looks it up.
                Execute(db, "INSERT INTO TileSetIdLookup (ExternalId, TileSet_Id) VALUES (@p0, @p0)", tileSetId);
                // Contacts with "background" are the grains' free surface.
                ids["background"] = Rendario.Applications.WelterenMineral.BasicTypes.Models.Grain.BackgroundGrainId;
                Execute(db, "INSERT INTO Grains (Id, RegionBounds_MinX, RegionBounds_MinY, RegionBounds_MaxX, RegionBounds_MaxY) VALUES (@p0, 0, 0, 0, 0)", ids["background"]);
                foreach (var line in File.ReadAllLines(args[1]))
                {
                    var f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 0 || f[0].StartsWith("#"))
                        continue;
                    switch (f[0])
                    {
                        case "mineral":
                            ids["ss:" + f[1]] = GuidUtility.CreateSolidSolutionGuid(f[1]);
                            ids[f[1]] = GuidUtility.CreateSolidSolutionCompositionalRangeGuid(f[1]);
                            densities[f[1]] = D(f[2]);
                            Execute(db, "INSERT INTO SolidSolution (Id, Name) VALUES (@p0, @p1)", Id("ss:" + f[1]), f[1]);
                            Execute(db, "INSERT INTO SolidSolutionCompositionalRangeDefinition (Id, SolidSolutionId) VALUES (@p0, @p1)", Id("def:" + f[1]), Id("ss:" + f[1]));
                            Execute(db, "INSERT INTO SolidSolutionCompositionalRange (Id, SolidSolutionCompositionalRangeDefinitionId, Name, Colour, EntireRangeFlag) VALUES (@p0, @p1, 'All', '#808080', 1)", Id(f[1]), Id("def:" + f[1]));
                            Execute(db, "INSERT INTO SumSpectrumMetadata (Id, CompositionalRangeId, TileSet_Id, TotalCounts, Density) VALUES (@p0, @p1, @p2, 0, @p3)", Guid.NewGuid(), Id(f[1]), tileSetId, D(f[2]));
                            break;
                        case "list":
                            if (!ids.ContainsKey("list:" + f[1]))
                                Execute(db, "INSERT INTO ReportingSecondaryList (Id, DisplayName) VALUES (@p0, @p1)", Id("list:" + f[1]), f[1]);
                            Execute(db, "INSERT INTO ReportingGroup (Id, ReportingSecondaryListId, DisplayName, Colour) VALUES (@p0, @p1, @p2, '#808080')", Id("group:" + f[1] + ":" + f[2]), Id("list:" + f[1]), f[2]);
                            foreach (var mineral in f.Skip(3))
                                Execute(db, "INSERT INTO ReportingGroupEntry (ReportingGroupId, SolidSolutionCompositionalRangeId) VALUES (@p0, @p1)", Id("group:" + f[1] + ":" + f[2]), Id(mineral));
                            break;
                        case "particle":
                            Execute(db, "INSERT INTO Particles (Id, TileSetId, RegionBounds_MinX, RegionBounds_MinY, RegionBounds_MaxX, RegionBounds_MaxY) VALUES (@p0, @p1, 0, 0, 0, 0)", Id(f[1]), tileSetId);
                            Execute(db, "INSERT INTO ParticleProperty (Id, PixelArea, GreensArea, Perimeter, PerimeterLength, ESD) VALUES (@p0, @p1, @p1, '', @p2, @p3)", Id(f[1]), D(f[2]), D(f[3]),
                                new PropertyCalculation.ESDCalculationService().Calculate(D(f[2]), D(f[3])));
                            Execute(db, "INSERT INTO ParticleCompositionProperty (Id, PixelArea, Density, Weight) VALUES (@p0, @p1, @p2, @p3)", Id(f[1]), D(f[2]), D(f[4]), D(f[5]));
                            break;
                        case "grain":
                            Execute(db, "INSERT INTO Grains (Id, ParticleId, SolidSolutionId, CompositionalRangeId, RegionBounds_MinX, RegionBounds_MinY, RegionBounds_MaxX, RegionBounds_MaxY) VALUES (@p0, @p1, @p2, @p3, 0, 0, 0, 0)", Id(f[2]), Id(f[1]), Id("ss:" + f[3]), Id(f[3]));
                            // A grain weighs its area times its mineral's density; its equivalent circle has its area.
                            Execute(db, "INSERT INTO GrainProperty (Id, PixelArea, GreensArea, Perimeter, PerimeterLength, ESD, Weight, EquivalentCircleDiameterMicrons) VALUES (@p0, @p1, @p1, '', @p2, @p3, @p4, @p5)",
                                Id(f[2]), D(f[4]), D(f[5]), new PropertyCalculation.ESDCalculationService().Calculate(D(f[4]), D(f[5])), D(f[4]) * densities[f[3]], 2 * Math.Sqrt(D(f[4]) / Math.PI));
                            break;
                        case "contact":
                            Execute(db, "INSERT INTO GrainAssociations (Id, GrainId, AssociatedGrainId, AssociationLength) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid(), Id(f[1]), Id(f[2]), D(f[3]));
                            break;
                        case "roi":
                            Execute(db, "INSERT INTO RegionsOfInterest (Id, TileSetId, RoiNumber, Name, PositionX, PositionY, Width, Height) VALUES (@p0, @p1, @p2, @p3, 0, 0, 0, 0)",
                                Id("roi:" + f[1]), tileSetId, int.Parse(f[1], CultureInfo.InvariantCulture), f[2]);
                            break;
                        case "modal":
                            Execute(db, "INSERT INTO ModalMinRoiRecords (Id, RegionOfInterestId, CompositionalRangeId, TileSetId, PixelArea) VALUES (@p0, @p1, @p2, @p3, @p4)",
                                Guid.NewGuid(), Id("roi:" + f[1]), Id(f[2]), tileSetId, D(f[3]));
                            break;
                        case "recipe":
                            Execute(db, "INSERT INTO ElementPalette (Id, Name) VALUES (@p0, @p1)", Id("elements:" + f[1]), f[1]);
                            Execute(db, "INSERT INTO Palette (Id, Name) VALUES (@p0, @p1)", Id("categories:" + f[1]), f[1]);
                            Execute(db, "INSERT INTO Recipe (Id, Name, ElementPalette_Id, CategoryPalette_Id, UnclassifiedDensity) VALUES (@p0, @p1, @p2, @p3, @p4)",
                                Id("recipe:" + f[1]), f[1], Id("elements:" + f[1]), Id("categories:" + f[1]), D(f[2]));
                            Execute(db, "UPDATE TileSets SET ClassifiedRecipeId = @p0 WHERE Id = @p1", Id("recipe:" + f[1]), tileSetId);
                            break;
                        case "stitch":
                            Execute(db, "UPDATE TileSets SET StitchInformation = @p0 WHERE Id = @p1", Newtonsoft.Json.JsonConvert.SerializeObject(
                                new Rendario.Applications.WelterenMineral.BasicTypes.Models.StitchInformation(new System.Drawing.Size(int.Parse(f[1]), int.Parse(f[2])),
                                    new Rendario.Applications.WelterenMineral.BasicTypes.Models.StitchInformation.Tile[0])), tileSetId);
                            break;
                        case "fiducial":
                            Execute(db, "INSERT INTO Fiducials (Id, TileSetId, Name, X, Y, Z, R, T) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                                Guid.NewGuid(), tileSetId, f[1], D(f[2]), D(f[3]), D(f[4]), D(f[5]), D(f[6]));
                            break;
                        default:
                            throw new InvalidDataException("unknown record: " + line);
                    }
                }
            }
            Console.WriteLine($"tileset {tileSetId}");
            return 0;
        }

        internal static Guid TileSetId(IXRayDbContextFactory factory)
        {
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
                return context.TileSets.Select(t => t.Id).First();
        }

        private static SecondaryListId SecondaryList(IXRayDbContextFactory factory, string listName)
        {
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                return new ReportingDatabaseFactory(context).SecondaryLists
                    .First(l => string.Equals(l.Name, string.IsNullOrEmpty(listName) ? SecondaryListId.DefaultNameForUngroupedSecondaryList : listName, StringComparison.OrdinalIgnoreCase)).Id;
            }
        }

        /// <summary>
        /// Reads the particles of the measurement's tile set for the secondary list named (the
        /// per-mineral list "None" when no name is given), as the report loader does.
        /// </summary>
        private static SecondaryReportFactoryFactory Load(string folder, string listName)
        {
            var factory = MeasurementDb(folder);
            var tileSetId = TileSetId(factory);
            var listId = SecondaryList(factory, listName);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                return new SecondaryReportFactoryFactory(context, tileSetId, listId);
            }
        }

        /// <summary>
        /// The liberation and locking reports of the measurement for the secondary list named, as
        /// the reporting screens load them.
        /// </summary>
        private static LockingAndLiberationLoader Reports(string folder, string listName, int histogramBins = 20)
        {
            var factory = MeasurementDb(folder);
            return new LockingAndLiberationLoader(factory, TileSetId(factory), histogramBins, SecondaryList(factory, listName));
        }

        private static string Name(ISecondaryParticles particles, SecondaryListEntryId id) => particles.SecondaryList.ReportingGroups[id].Name;

        [Verb("reports-liberation", "FOLDER [LIST] [BINS]  liberation by area and by perimeter per secondary list entry (weight% per liberation bin)")]
        static int ReportsLiberation(string[] args)
        {
            var report = Reports(args[0], args.ElementAtOrDefault(1), args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 20).LoadLiberationReport();
            Console.WriteLine($"particles {report.SourceData.Particles.Length}, bins from {string.Join(" ", report.EmptyLiberationHistogram.X.Select(b => b.ToString("0.##", CultureInfo.InvariantCulture)))}");
            foreach (var type in report.Results)
                foreach (var entry in type.Value.OrderBy(e => Name(report.SourceData, e.Key)))
                {
                    var total = entry.Value.Y.Sum();
                    Console.WriteLine($"{type.Key} {Name(report.SourceData, entry.Key)}: {string.Join(" ", entry.Value.Y.Select(y => (100 * y / total).ToString("0.#", CultureInfo.InvariantCulture)))}");
                }
            return 0;
        }

        [Verb("reports-locking", "FOLDER [LIST]  locking per secondary list entry: liberated, binary, ternary, complex (%), and the associations")]
        static int ReportsLocking(string[] args)
        {
            var report = Reports(args[0], args.ElementAtOrDefault(1)).LoadLockingReport();
            string Split(LockingDetailEntry e) => string.Join(" ", e.Liberation.OrderBy(l => l.Key)
                .Select(l => $"{l.Key}={(100 * l.Value.Value).ToString("0.#", CultureInfo.InvariantCulture)}"));
            Console.WriteLine($"particles {report.SourceData.Particles.Length}, threshold {report.LockingPercentThreshold}");
            foreach (var type in report.Results)
            {
                foreach (var entry in type.Value.Summary.OrderBy(e => Name(report.SourceData, e.Key)))
                    Console.WriteLine($"{type.Key} {Name(report.SourceData, entry.Key)}: {Split(entry.Value)}");
                foreach (var mineral in type.Value.LockingAssociationByMineral.OrderBy(e => Name(report.SourceData, e.Key)))
                    foreach (var other in mineral.Value.Where(o => o.Value != null).OrderBy(o => Name(report.SourceData, o.Key)))
                        Console.WriteLine($"{type.Key} {Name(report.SourceData, mineral.Key)} with {Name(report.SourceData, other.Key)}: {Split(other.Value)}");
            }
            return 0;
        }

        [Verb("reports-secondary-lists", "FOLDER [LIST]  the secondary lists, then per particle the merged grains of LIST's entries")]
        static int ReportsSecondaryLists(string[] args)
        {
            var factory = MeasurementDb(args[0]);
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                foreach (var list in new ReportingDatabaseFactory(context).SecondaryLists)
                    Console.WriteLine($"list {list.Name}: {string.Join(", ", list.ReportingGroups.Values.Select(e => e.Name + " (" + string.Join(" ", e.CompositionalRangesInEntry.Values.Select(m => m.Name)) + ")"))}");
            }
            var result = Load(args[0], args.ElementAtOrDefault(1)).SecondaryListResult;
            foreach (ReportingParticle particle in result.Particles.OrderByDescending(p => ((ReportingParticle)p).SourceParticle.AreaMicronsSquaredIncludingInternalVoids.Value))
                Console.WriteLine($"particle {particle.SourceParticle.AreaMicronsSquaredIncludingInternalVoids}: {string.Join(", ", particle.MergedGrains.Select(g => $"{g.ReportingGroupInfo.Name} {g.Grains.Count} grain(s) {g.Area}, perimeter {g.MergedPerimeter}, free surface {g.FreeSurfacePerimeter}"))}");
            foreach (var total in result.TotalWeightByMineral.OrderBy(t => Name(result, t.Key)))
                Console.WriteLine($"total {Name(result, total.Key)}: {result.TotalAreaByMineral[total.Key]}, {total.Value}");
            return 0;
        }

        /// <summary>
        /// The measurement's data loaded as the reporting screens load it: the mineralogy of each
        /// region of interest (MineralogyLoader) and, for the whole measurement (region 0), its own
        /// bulk results with its particles and grains (BulkMIneralogyFactory; grains need the
        /// measurement's X-ray data file), fiducials, summary, and liberation and locking loaded
        /// when asked for (LockingAndLiberationLoader).
        /// </summary>
        private static ProjectReport Project(string folder, string minerals, string listName)
        {
            var factory = MeasurementDb(folder);
            var tileSetId = TileSetId(factory);
            var db = Minerals(folder, tileSetId, minerals);
            if (db == null)
                return null;
            var path = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var dataSource = new MapsMineralogyDataSource(path + MapsMineralogyData.FileExtension,
                new MapsMineralogyData { AcquisitionDataFolder = Path.GetFileName(path), TileSetId = tileSetId, TileSetName = "tileset" });
            var loader = new MineralogyLoader(new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration()),
                new DbReadWriteSynchroniser(), new DeportmentFactory());
            var sets = loader.LoadAllMineralogyResults(dataSource, MineralDatabaseHierarchy.ReportingLevel.SolidSolution, db, true);
            var bulk = new BulkMIneralogyFactory(factory, db, tileSetId, () => new QemScan.SampleMeasurement.XrayIO(), new WelterenAppLib.FileSystem(), ".msa");
            var area = bulk.LoadBulkModalMineralogyFromDatabase();
            var deportment = new DeportmentFactory().CalculateFullDeportment(new BulkMineralWeight(area, db)).ToDictionary(o => o.Element, o => o);
            List<Rendario.Applications.WelterenMineral.BasicTypes.Models.Fiducial> fiducials;
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
                fiducials = context.Fiducials.Where(f => f.TileSetId == tileSetId).ToList();
            var cancellation = new System.Threading.CancellationTokenSource();
            sets.DeleteRoiCalculationSet(Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports.RegionOfInterest.EntireMeasurementRoiCode);
            sets.AddCalculationSet(new CalculationSet(area, db, deportment, bulk.LoadParticles(cancellation), bulk.LoadGrains(cancellation),
                new LockingAndLiberationLoader(factory, tileSetId, 20, SecondaryList(factory, listName)),
                fiducials, Summary(factory), true, ExportSizeDistributionMetric.EquivalentCircle));
            var project = new ProjectInfo(path, null, tileSetId, Path.GetFileName(path), "tileset", "", "", "", "", "", null, "", null, null,
                dataSource, null, false, false, new Dictionary<SecondaryListId, string>(), "", true, false);
            return new ProjectReport(db, project, sets);
        }

        /// <summary>
        /// The aggregate report of the measurement (modal mineralogy, assay, deportment, particle
        /// and grain size distributions, liberation and locking by area and by free surface, sample
        /// properties, fiducials, summary) written by the project's AggregateReportWriter to the
        /// Excel stand-in, saved as FILE (.xlsx) and opened; long-count grain spectra beside it. The
        /// mineral database is MINERALS.json's or, for a classified measurement, REFDB's (Minerals).
        /// --tables keeps the particle and grain tables (PSD and GSD Data).
        /// </summary>
        [Verb("reports-excel", "FOLDER MINERALS.json|REFDB FILE [LIST] [--tables]  the aggregate report (AggregateReportWriter) as an Excel workbook FILE (.xlsx, Excel stand-in); REFDB: the mineral reference database a measurement was classified with, its data folder FOLDER")]
        static int ReportsExcel(string[] args)
        {
            var tables = args.Contains("--tables");
            args = args.Where(a => a != "--tables").ToArray();
            var project = Project(args[0], args[1], args.ElementAtOrDefault(3));
            if (project == null)
                return 1;
            var writer = new AggregateReportWriter(new[] { project }, tables) { ExportLiberationByArea = true };
            writer.Save(Path.GetFullPath(args[2]), p => Console.WriteLine($"progress {p}"));
            return 0;
        }

        /// <summary>
        /// The size measures the model's property calculator gives an outline (a grain's or a
        /// particle's joined perimeter) of PIXELS pixels at the pixel size given: area, perimeter
        /// length, equivalent spherical diameter, equivalent circle diameter, equivalent ellipse
        /// minor axis and long axis.
        /// </summary>
        [Verb("reports-sizes", "MICRONS-PER-PIXEL PIXELS X,Y X,Y ...  size metrics and ESD of an outline (PropertyCalculator, ESDCalculationService)")]
        static int ReportsSizes(string[] args)
        {
            var micronsPerPixel = double.Parse(args[0], CultureInfo.InvariantCulture);
            var pixels = long.Parse(args[1], CultureInfo.InvariantCulture);
            var perimeter = args.Skip(2).Select(a => a.Split(',')).Select(xy => new System.Drawing.Point(int.Parse(xy[0]), int.Parse(xy[1]))).ToArray();
            var calculator = (PropertyCalculator)new PropertyCalculatorFactory().Create(null, new PropertyCalculation.LiberationByAreaCalculationService(),
                new PropertyCalculation.LiberationByPerimeterCalculationService(), new PropertyCalculation.ESDCalculationService(), null, micronsPerPixel);
            var metrics = new PropertyCalculator.SizeMetricCalculatorInternal(new ImageProcessing.ParticleProcessing.PerimeterMerge(), new PropertyCalculation.ESDCalculationService(),
                null, Rendario.Applications.WelterenMineral.Report.Query.Common.MicronsPerPixel.Create(micronsPerPixel), new List<System.Drawing.Point[]> { perimeter }, pixels, pixels,
                calculator.CalculateLengthInMicrons, calculator.CalculateAreaInMicronsSquared);
            string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
            Console.WriteLine($"area {F(metrics.PixelAreaMicronsSquared.Value)} um^2, perimeter {F(metrics.PerimeterLengthMicrons.Value)} um, ESD {F(metrics.EquivalentSphericalDiameter)}");
            Console.WriteLine($"equivalent circle {F(metrics.EquivalentCircleDiameter.Value)} um, equivalent ellipse minor axis {F(metrics.EquivalentEllipseMinorAxis.Value)} um, long axis {F(metrics.LongAxis.Value)} um");
            Console.WriteLine($"convex hull {string.Join(" ", metrics.ConvexHull.Select(p => $"{p.X},{p.Y}"))}");
            return 0;
        }

        private static MeasurementSummary Summary(IXRayDbContextFactory factory)
        {
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
                return new MeasurementSummary(context);
        }

        [Verb("reports-summary", "FOLDER  the measurement summary (MeasurementSummary): tile set, times, pixel spacing, thresholds, stage corners")]
        static int ReportsSummary(string[] args)
        {
            var summary = Summary(MeasurementDb(args[0]));
            Console.WriteLine($"tileset {summary.TileSetName}");
            foreach (var row in summary.Details)
                Console.WriteLine($"{row.Key}: {row.Value}");
            return 0;
        }

        /// <summary>
        /// What the project search reads of a measurement database (MeasurementMetadataAccessor),
        /// with the database's migrations checked against the program's.
        /// </summary>
        [Verb("reports-metadata", "FOLDER  the project details the project search reads (MeasurementMetadataAccessor): result, tile set, recipe, secondary lists")]
        static int ReportsMetadata(string[] args)
        {
            var folder = Path.GetFullPath(args[0]);
            var tileSetId = TileSetId(MeasurementDb(folder));
            var accessor = new MeasurementMetadataAccessor(new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration()),
                new Rendario.Applications.WelterenMineral.Database.MigratorService.MeasurementMigratorService());
            var result = accessor.GetProjectInfo(folder, tileSetId, true, out var item, out var lists);
            Console.WriteLine($"result {result}");
            if (item != null)
                Console.WriteLine($"tileset {item.TilesetId}: {item.SemType} {item.BeamVoltage.ToString(CultureInfo.InvariantCulture)} kV {item.XrayDetectorModel}, recipe {item.RecipeName ?? "-"}, modal records {item.ModalMinRecordCount}");
            foreach (var list in lists ?? new Dictionary<SecondaryListId, string>())
                Console.WriteLine($"list {list.Value}");
            return 0;
        }

        /// <summary>
        /// The mineral database the reports weigh with: MINERALS.json's or, given the mineral reference database REFDB a
        /// measurement was classified with (measurement-classify), the measurement's own as measurement-load loads it (its
        /// compositional ranges carry the reference database's ids); null, after saying why, when that does not load.
        /// </summary>
        internal static IMineralDatabase Minerals(string folder, Guid tileSetId, string minerals) =>
            Path.GetExtension(minerals).Equals(".json", StringComparison.OrdinalIgnoreCase)
                ? MineralReferenceFile.Load(minerals).Database
                : VerbsMeasurementAnalysis.ClassifiedMinerals(minerals, folder, tileSetId);

        /// <summary>
        /// The mineralogy of each region of interest of the measurement, loaded as the reporting
        /// screens load it (MineralogyLoader, with 029's deportment) against the mineral database
        /// of MINERALS.json (or REFDB's, as Minerals): modal mineralogy by area and by weight, the element assay, the sample
        /// properties and the element deportment tables of each calculation set; at another
        /// reporting LEVEL (Class, Type, SolidSolution, CompositionalRange) and, with ELEMENT, the
        /// deportment of that element only (CalculationSetCollection.ChangeLevel, ChangeElement).
        /// </summary>
        [Verb("reports-mineralogy", "FOLDER MINERALS.json|REFDB [LEVEL [ELEMENT]]  modal mineralogy by area and weight, element assay, sample properties and element deportment of each region of interest (at LEVEL; of ELEMENT; an element not in the measurement refused)")]
        static int ReportsMineralogy(string[] args)
        {
            var factory = MeasurementDb(args[0]);
            var tileSetId = TileSetId(factory);
            var db = Minerals(args[0], tileSetId, args[1]);
            if (db == null)
                return 1;
            var folder = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            var dataSource = new MapsMineralogyDataSource(folder + MapsMineralogyData.FileExtension,
                new MapsMineralogyData { AcquisitionDataFolder = Path.GetFileName(folder), TileSetId = tileSetId, TileSetName = "tileset" });
            var loader = new MineralogyLoader(new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration()),
                new DbReadWriteSynchroniser(), new DeportmentFactory());
            var sets = loader.LoadAllMineralogyResults(dataSource, MineralDatabaseHierarchy.ReportingLevel.SolidSolution, db, true);
            if (args.Length > 2)
                sets.ChangeLevel((MineralDatabaseHierarchy.ReportingLevel)Enum.Parse(typeof(MineralDatabaseHierarchy.ReportingLevel), args[2], true));
            var element = args.Length > 3 ? Rendario.Applications.WelterenMineral.Utils.QSUtils.QSPeriodicTable.GetElement(args[3]) : null;
            if (element != null)
            {
                // The screen offers the elements of the measurement's deportment only.
                if (!sets.ValidElementsForDeportment.Contains(element))
                {
                    Console.WriteLine($"{element.Symbol} is not in the measurement");
                    return 1;
                }
                sets.ChangeElement(element);
            }
            foreach (var set in sets)
            {
                foreach (var table in new IDataGridColumnSource[] { set.ModalArea, set.ModalWeight, set.Assay, set.Properties })
                {
                    Console.WriteLine($"{table.GetDataHeader()}:");
                    var data = table.GetData();
                    var titles = table.GetRowTitles();
                    for (var i = 0; i < titles.Count; i++)
                        Console.WriteLine($"  {titles[i]}: {(table.IsDataPercentage ? 100 * data[i] : data[i]).ToString("0.##", CultureInfo.InvariantCulture)}");
                }
                var deportment = set.ElementalDeportment;
                Console.WriteLine($"{set.Name} {deportment.ReportValueDescription} ({deportment.SelectionDescription}{(element == null ? "" : " " + deportment.SelectedElement.Symbol)}):");
                // The chosen element's deportment over the minerals at the level, as the screen shows it; or every element's.
                if (element != null)
                    foreach (var row in deportment.GetRowTitles().Zip(deportment.GetData(), (title, value) => $"  {title} {(100 * value).ToString("0.##", CultureInfo.InvariantCulture)}"))
                        Console.WriteLine(row);
                else
                    foreach (var row in deportment.GetAllRows("project", "tileset", null, false))
                        Console.WriteLine("  " + string.Join(" ", row.Columns.Skip(1).Select(c => c is double d ? d.ToString("0.###", CultureInfo.InvariantCulture) : c)));
            }
            return 0;
        }
    }
}
