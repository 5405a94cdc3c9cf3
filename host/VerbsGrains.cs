/*
 * Builds a small Maps measurement from rectangles given on the command line, then segments its
 * grains. A new tile set id and a data folder are made for the project file, and the measurement
 * database is created when absent and migrated. Rectangle arguments without '=' become particles,
 * and those with '=MINERAL' become classified points. The tile set and points are stored first.
 * Then, depending on --forced, either the particles are stored as rows and the container's
 * IGrainSegmentationRunner runs, or the particles are painted into the BSE pyramid and
 * ForcedParticulateAndGrainFuser finds and fuses them. PrintGrains then reads the results back.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ImageProcessing.GrainProcessing;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenMineralModel;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.Reporting;
using PropertyCalculation;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Common.Pyramid;
using WelterenAppLib;
using WelterenMineralModel.Classification.Pyramids;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;

namespace Host
{
    /// <summary>
    /// Grain segmentation (part 023 Reporting): the classified points inside each particle are fitted into
    /// the particle's mask, neighbouring regions of one mineral are merged into grains, and the grains,
    /// their contacts, render paths and the particles' convex hulls are stored in the measurement database.
    /// </summary>
    public static class VerbsGrains
    {
        /// <summary>
        /// Used both for the tile set's pixel size and by the property calculator: a 4x4 particle
        /// covers 16 pixels, which is 16 × 0.5 × 0.5 = 4 um2.
        /// </summary>
        private const double MicronsPerPixel = 0.5;
        /// <summary>
        /// The grey level of every particle pixel, stored as 200 in the fragment BSE arrays and
        /// painted as 200/255 ≈ 0.78 into the pyramid; half of it, 100, is passed to the TileSet
        /// constructor.
        /// </summary>
        private const byte ParticleGrey = 200;

        [Verb("grains-segment", "PROJECT MINERALS.json X,Y,W,H[=MINERAL] ... [--forced] [--cancel]  make a measurement (tile set) of the Maps project file PROJECT with the particles X,Y,W,H (bright BSE on a dark background) and the classified X-ray points X,Y,W,H=MINERAL (the region each represents), segment its grains (the engine's IGrainSegmentationRunner) and print them. --forced: the particles drawn in the measurement's BSE image, then found and fused into grains by the forced particulation and grain fusing (ForcedParticulateAndGrainFuser). --cancel: cancel the running segmentation at once (CancelAsync)")]
        static int GrainsSegment(string[] args)
        {
            using (var bootstrapper = VerbsEngine.CreateBootstrapper())
            {
                var factories = bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>();
                // One id per run ties together the tile set, its points, its particles and the
                // grain builder created for it.
                var tileSetId = Guid.NewGuid();
                var source = new MapsDataSource(Path.GetFullPath(args[0]), tileSetId, Path.GetFileNameWithoutExtension(args[0]), "Tile set", factories);
                Directory.CreateDirectory(source.DataFolder);
                // A missing database is created with the default mineral reference data and
                // brought to the latest schema before the factory below connects to it.
                VerbsDatabase.MeasurementFactory(Path.Combine(source.DataFolder, factories.DefaultDatabaseFilename),
                    XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData).MigrateToLatest();
                var factory = factories.CreateFactoryForMeasurementDb(source.DataFolder);

                // Skips PROJECT and MINERALS.json and drops every switch, leaving only rectangle
                // arguments.
                var regions = args.Skip(2).Where(a => !a.StartsWith("--")).ToList();
                var particles = regions.Where(a => !a.Contains('=')).Select(ParseRectangle).ToList();
                // "10,10,4,4=Quartz" becomes the rectangle (10,10,4,4) paired with the mineral
                // name "Quartz".
                var points = regions.Where(a => a.Contains('=')).Select(a => Tuple.Create(ParseRectangle(a.Split('=')[0]), a.Split('=')[1])).ToList();
                // The measurement spans the furthest right and bottom edges of all rectangles: a
                // particle 0,0,10,10 and a point 20,5,4,4 give 24x10. With no rectangles at all,
                // Max throws InvalidOperationException.
                var size = new Size(particles.Concat(points.Select(p => p.Item1)).Max(r => r.Right), particles.Concat(points.Select(p => p.Item1)).Max(r => r.Bottom));

                SolidSolutionCompositionalRangeDefinition background;
                using (var context = factory.Connect(DbConnectMode.Write))
                {
                    // The measurement's background (what lies outside the particles), a range of its own.
                    background = Range(context, "Background").SolidSolutionCompositionalRangeDefinition;
                    // The reference data's Background is read from the database: its ranges are loaded while the context is open.
                    background.CompositionalRanges.ToList();
                }

                // The mineral file is loaded against the measurement's stored Background
                // definition, which is why that definition is read first.
                var mineralDatabase = MineralReferenceFile.Load(args[1], background).Database;
                using (var context = factory.Connect(DbConnectMode.Write))
                {
                    var tileSet = new TileSet(tileSetId, new SystemConfiguration("Teneo", "XFlash 6 Series", 15), MicronsPerPixel, 0.13, MicronsPerPixel, ParticleGrey / 2, 1, 1,
                        size.Width, size.Height, size.Width, size.Width, size.Height);
                    tileSet.MeasurementMode = TileSet.MeasurementModes.Grid;
                    // A single tile at Point.Empty that covers the whole computed size.
                    tileSet.StitchInformation = new StitchInformation(size, new[] { new StitchInformation.Tile(Point.Empty, Point.Empty, size) });
                    context.TileSets.Add(tileSet);
                    // The tile set is saved before the points and particles that carry its id are
                    // written.
                    context.SaveChanges();

                    // Every distinct mineral name gets one range, found or created by Range, so
                    // points that repeat a name share it.
                    StoreClassifiedPoints(context, tileSetId, points, points.Select(p => p.Item2).Distinct().ToDictionary(name => name, name => Range(context, name)));
                    // With --forced, the particles are not stored here; the fuser finds them in
                    // the BSE image instead.
                    if (!args.Contains("--forced"))
                    {
                        StoreParticles(context, tileSetId, particles, mineralDatabase);
                    }
                }

                if (args.Contains("--forced"))
                {
                    // The measurement's BSE image: the particles bright on a dark background.
                    using (var pyramid = new GrayScalePyramid(Path.Combine(source.DataFolder, MapsBsePyramidInfo.BsePyramidFolder), size, new PyramidImageCache()))
                    {
                        // Each particle rectangle is filled at the particle grey, leaving the rest
                        // of the image dark.
                        pyramid.Update(particles.Select(r => Tuple.Create((IImageRegion)new ImageRegion(r), ParticleGrey / 255.0)).ToList());
                    }

                    Console.WriteLine($"forced particulation and grain fusing: {new ForcedParticulateAndGrainFuser().Run(factory, source, mineralDatabase, new NullProgressDisplay())}");
                }
                else
                {
                    var runner = bootstrapper.Container.GetInstance<IGrainSegmentationRunner>();
                    var progress = new CancellableProgress();
                    // The grain builder is made for this tile set and mineral database, and the
                    // run starts at once.
                    var run = runner.Run(mineralDatabase, source, bootstrapper.Container.GetInstance<IGrainBuilderFactory>().Create(tileSetId, mineralDatabase), progress);
                    // The cancel is issued right after the run starts, so the printed outcome
                    // shows how the runner ended after cancelling.
                    if (args.Contains("--cancel"))
                    {
                        // As the application's cancel button: the runner's own cancel, waited for.
                        try
                        {
                            // Wait wraps any failure in an AggregateException, and only the inner
                            // exception's type name is printed.
                            runner.CancelAsync().Wait();
                        }
                        catch (AggregateException e)
                        {
                            Console.WriteLine($"grain building stopped: {e.InnerException.GetType().Name}");
                        }
                    }

                    // Result blocks until the segmentation ends; a null result is reported as
                    // cancelled.
                    Console.WriteLine(run.Result == null ? "grain segmentation cancelled" : "grain segmentation done");
                }

                // Runs after either branch, so both paths print from the database in the same way.
                PrintGrains(factory);
            }

            return 0;
        }

        /// <summary>
        /// The host's progress display: shows nothing; its cancel (the application's cancel button) cancels its token.
        /// </summary>
        private sealed class CancellableProgress : IProgressDisplay
        {
            /// <summary>
            /// RequestCancel cancels this source, after which CheckIfCancelIsPending throws
            /// OperationCanceledException and CancellationToken reports the request.
            /// </summary>
            private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

            public CancellationToken CancellationToken => _cancel.Token;

            public string CurrentStateText { get; set; }

            public void RequestCancel() => _cancel.Cancel();

            public void CheckIfCancelIsPending() => _cancel.Token.ThrowIfCancellationRequested();

            public void SetProgressState(IProgressState newState)
            {
            }

            /// <summary>
            /// No state is kept: SetProgressState discards what it gets, and this returns null.
            /// </summary>
            public IProgressState GetProgressState() => null;

            public void UpdateProgress(double percentComplete)
            {
            }

            public void UpdateStateText(int value)
            {
            }

            public void UpdateStateText(string value)
            {
            }

            public void UpdatePreviewImage(Bitmap previewImage)
            {
            }
        }

        /// <summary>
        /// Parses "X,Y,W,H" with invariant digits. Fewer than four values throws
        /// IndexOutOfRangeException, a non-number throws FormatException, and values beyond the
        /// fourth are ignored.
        /// </summary>
        private static Rectangle ParseRectangle(string text)
        {
            var n = text.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Rectangle(n[0], n[1], n[2], n[3]);
        }

#pragma warning disable 612, 618 // entities built as the database loads them
        /// <summary>
        /// The mineral's compositional range (the full range of a solid solution of that name, as the mineral
        /// file names it), stored in the measurement database when missing.
        /// </summary>
        private static CompositionalRange Range(IXRayDbContext context, string name)
        {
            // All ranges are loaded and matched in memory, on both the range name and its solid
            // solution name.
            var stored = context.CompositionalRanges.ToList().FirstOrDefault(r => r.EncompassingSolidSolution.AsString == name && r.Name == name);
            if (stored != null)
            {
                return stored;
            }

            // A new solid solution with the given name, in a category of the same name, inside
            // group "Group" of grouping "Minerals".
            var solidSolution = new SolidSolution(name, new Category(name, null, new GroupingLevel { Name = "Group", MineralGrouping = new MineralGrouping { Name = "Minerals" } }));
            var range = CompositionalRange.CreateFullRange(name, Color.Gray);
            // The range's definition holds only this one range.
            range.SetSolidCompositionalRangeForTests(new SolidSolutionCompositionalRangeDefinition(solidSolution, new List<CompositionalRange> { range }));
            context.CompositionalRanges.Add(range);
            // Saved at once, so a later call with the same name finds this range instead of adding
            // another.
            context.SaveChanges();
            return range;
        }
#pragma warning restore 612, 618

        /// <summary>
        /// Each point becomes a measured point of the tile set with its classification (the whole point one
        /// mineral), written with the project's batch writers, and its entry in the spatial lookup.
        /// </summary>
        private static void StoreClassifiedPoints(IXRayDbContext context, Guid tileSetId, IList<Tuple<Rectangle, string>> points, IDictionary<string, CompositionalRange> minerals)
        {
            // Each point is placed at tile origin Point.Empty, positioned at its rectangle's
            // top-left corner, and represents the whole rectangle.
            var measured = points.Select(p => MeasuredPoint.CreateNew(tileSetId, Point.Empty, p.Item1.Location, p.Item1, null, null, 0, 1, 1)).ToList();
            // The index pairs each classification with the id of the measured point made from the
            // same argument.
            var classifications = points.Select((p, i) =>
            {
                var range = minerals[p.Item2];
                // The whole composition is the one range, at fraction 1.0.
                var composition = new Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> { { range.GetTypeSafeId, new CompositionResult(1.0, PointF.Empty) } };
                // The represented pixel count is the rectangle's area: 4x4 gives 16.
                return new PixelClassification(measured[i].Id, 100, 1, composition, range, p.Item1.Location, p.Item1, p.Item1.Width * p.Item1.Height);
            }).ToList();
            // The measured points are written before the classifications that refer to their ids.
            using (var writer = new BatchAcquisitionWriter(context))
            {
                writer.EnqueueData(measured, new QuantifiedElement[0]);
            }

            // The classifications are written in their own transaction and committed before the
            // lookup entries are added.
            using (var transaction = context.OpenConnectionAndBeginTransaction())
            {
                new BatchPixelClassificationWriter(context, transaction).WriteToDb(classifications);
                transaction.Commit();
            }

            // Each lookup entry links a point's id and position to the tile set; they are saved
            // together by the SaveChanges below.
            foreach (var point in measured)
            {
                context.PixelClassificationLookup.Add(new PixelClassificationSpatialLookup(tileSetId, point.Id, point.Position));
            }

            context.SaveChanges();
        }

        /// <summary>
        /// Each particle is one fragment: its mask all set, its BSE all the particle grey, its outline the
        /// rectangle's edge pixels in order; its properties are worked out by the property calculator, and it is
        /// stored after the background particle (as the particulation stores them).
        /// </summary>
        private static void StoreParticles(IXRayDbContext context, Guid tileSetId, IList<Rectangle> bounds, IMineralDatabase mineralDatabase)
        {
            // Property calculator for this mineral database at 0.5 um per pixel, with stage
            // coordinates taken from this tile set.
            var propertyCalculator = new PropertyCalculatorFactory().Create(mineralDatabase, new LiberationByAreaCalculationService(), new LiberationByPerimeterCalculationService(),
                new ESDCalculationService(), new PixelPereimeterStageCoordinateCalculator(context, tileSetId), MicronsPerPixel);
            // The background particle is added before the real particles.
            context.ParticlesWithBackground.Add(Particle.CreateBackgroundParticle(tileSetId));
            foreach (var rectangle in bounds)
            {
                // Arrays are indexed [row, column, channel] with a single channel.
                var mask = new byte[rectangle.Height, rectangle.Width, 1];
                var bse = new byte[rectangle.Height, rectangle.Width, 1];
                for (var y = 0; y < rectangle.Height; y++)
                {
                    for (var x = 0; x < rectangle.Width; x++)
                    {
                        mask[y, x, 0] = 255;
                        bse[y, x, 0] = ParticleGrey;
                    }
                }

                // Walks the edge clockwise with no point repeated: top row left to right, right
                // column down, bottom row right to left, left column up. For 3x2 at (0,0) this
                // gives (0,0),(1,0),(2,0),(2,1),(1,1),(0,1). With a height of 1, the last count is
                // -1 and Enumerable.Range throws, so particles need a height of at least 2.
                var outline = Enumerable.Range(rectangle.Left, rectangle.Width).Select(x => new Point(x, rectangle.Top))
                    .Concat(Enumerable.Range(rectangle.Top + 1, rectangle.Height - 1).Select(y => new Point(rectangle.Right - 1, y)))
                    .Concat(Enumerable.Range(rectangle.Left, rectangle.Width - 1).Reverse().Select(x => new Point(x, rectangle.Bottom - 1)))
                    .Concat(Enumerable.Range(rectangle.Top + 1, rectangle.Height - 2).Reverse().Select(y => new Point(rectangle.Left, y)))
                    .ToArray();
                var particle = new Particle(tileSetId, rectangle, new List<ParticleFragment> { new ParticleFragment(rectangle, mask, bse, outline) });
                // The mask has no holes, so both area arguments are the full width × height.
                propertyCalculator.Calculate(particle, rectangle.Width * rectangle.Height, rectangle.Width * rectangle.Height);
                context.ParticlesWithBackground.Add(particle);
            }

            context.SaveChanges();
        }

        /// <summary>
        /// The stored grains per particle (top-left first): mineral, bounds, area, perimeter, contacts and
        /// render path, and the particle's convex hull.
        /// </summary>
        private static void PrintGrains(IXRayDbContextFactory factory)
        {
            using (var context = factory.Connect(DbConnectMode.ReadOnly))
            {
                var grains = context.GrainsWithProperties().ToList();
                // The range with the empty Guid is named "background"; every other range takes its
                // solid solution's name.
                var ranges = context.CompositionalRanges.ToList().ToDictionary(r => r.Id, r => r.Id == Guid.Empty ? "background" : r.EncompassingSolidSolution.AsString);
                // Grain labels are numbered in print order. Because background is already in the
                // map, the first grain printed becomes "grain 1".
                var names = new Dictionary<Guid, string> { { Grain.BackgroundGrainId, "background" } };
                var contacts = context.GrainAssociations.ToList();
                Console.WriteLine($"{grains.Count} grains");
                // Particles print top to bottom, then left to right, and grains inside each
                // particle use the same order.
                foreach (var particle in context.ParticlesWithProperties().ToList().OrderBy(p => p.RegionBounds_MinY).ThenBy(p => p.RegionBounds_MinX))
                {
                    // A particle with no stored hull prints an empty list.
                    Console.WriteLine($"particle {Format(particle.RegionBounds)}: convex hull {string.Join(" ", (particle.PropertyData.ConvexHull ?? new Point[0]).Select(p => $"{p.X},{p.Y}"))}");
                    var particleGrains = grains.Where(g => g.ParticleId == particle.Id).OrderBy(g => g.RegionBounds_MinY).ThenBy(g => g.RegionBounds_MinX).ToList();
                    // Labels are given one particle at a time, so a contact with a grain of a
                    // later particle has no label yet.
                    particleGrains.ForEach(g => names[g.Id] = $"grain {names.Count}");
                    foreach (var grain in particleGrains)
                    {
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} {1}: bounds {2}, area {3:0.##} um2, perimeter {4:0.##} um, path {5}",
                            names[grain.Id], ranges[grain.CompositionalRangeId], Format(grain.RegionBounds), grain.PropertyData.PixelArea, grain.PropertyData.PerimeterLengthMicrons, grain.PropertyData.RenderPath));
                        // Contacts sort by label with ordinal comparison, and neighbours without a
                        // label sort and print by their Guid.
                        foreach (var contact in contacts.Where(c => c.GrainId == grain.Id).OrderBy(c => names.TryGetValue(c.AssociatedGrainId, out var n) ? n : c.AssociatedGrainId.ToString(), StringComparer.Ordinal))
                        {
                            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "    borders {0}: {1:0.##} um",
                                names.TryGetValue(contact.AssociatedGrainId, out var name) ? name : contact.AssociatedGrainId.ToString(), contact.AssociationLength));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same X,Y,W,H form as the rectangle arguments.
        /// </summary>
        private static string Format(Rectangle r) => $"{r.X},{r.Y},{r.Width},{r.Height}";
    }
}
