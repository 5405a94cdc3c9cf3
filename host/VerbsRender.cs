/*
 * Provides two commands that write result image pyramids under a folder and then list them.
 * render-results stores the optional command-line classifications in a measurement database, with
 * one compositional range per mineral name, and renders that database's pyramids through
 * PyramidRenderer with a count-rate histogram. render-porosity turns rectangles into particles
 * with optional pore masks and writes them into a freshly deleted porosity pyramid. To do this it
 * registers the pyramid image cache with the global service locator. Both commands finish in
 * PrintPyramids, which reports each pyramid's stored size and tile file count.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Autofac.Extras.CommonServiceLocator;
using CommonServiceLocator;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Data.Entity;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.BulkInsert;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using WelterenAppLib;
using WelterenMineralModel;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;
using WelterenMineralModel.Classification.Pyramids.Renderers;

namespace Host
{
    /// <summary>
    /// Rendering of result images (part 023): the mineral, count-rate, spectral-match and
    /// unclassified pyramids of a classified measurement, and the porosity pyramid of particles.
    /// </summary>
    static class VerbsRender
    {
        [Verb("render-results", "DB IMAGES WIDTH HEIGHT [X,Y,W,H=MINERAL:COUNTRATE:CONFIDENCE ...]  store the classified points (when given) in the measurement database DB, render its result pyramids into IMAGES and print each pyramid's grey levels")]
        static int RenderResults(string[] args)
        {
            VerbsDatabase.UseSQLite();
            var factory = VerbsDatabase.MeasurementFactory(args[0], XRayDbContextFactory.OnDbNotFound.CreateAndPopulateWithDefaultMineralReferenceData);
            factory.MigrateToLatest();
            var imageSize = new Size(int.Parse(args[2], CultureInfo.InvariantCulture), int.Parse(args[3], CultureInfo.InvariantCulture));
            // Every argument after HEIGHT is one point. For example, "10,20,5,5=Quartz:120.5:0.9"
            // gives region (10,20,5,5), mineral Quartz, count rate 120.5 and confidence 0.9.
            var points = args.Skip(4).Select(ParsePoint).ToList();

            using (var context = factory.Connect(DbConnectMode.ReadWrite))
            {
                // Each distinct mineral name gets its range looked up or created exactly once,
                // before storing, because StoreClassifiedPoints indexes this dictionary by name.
                // With no points the dictionary is empty.
                var minerals = points.Select(p => p.Mineral).Distinct().ToDictionary(name => name, name => Range(context, name));
                // Without points nothing is written, and rendering uses whatever the database
                // already holds.
                if (points.Any())
                {
                    StoreClassifiedPoints(context, points, minerals);
                }

                var renderer = new PyramidRenderer(new IRenderer[] { new SpectralMatchRenderer() }, new MineralRenderer(), new CountRateRenderer(),
                    new PyramidDataLoader(),
                    new RenderSinkFactory((path, size, cache) => new GrayScalePyramid(path, size, cache), (path, size, cache) => new ColourPyramid(path, size, cache), new PyramidImageCache()));
                var countRateHistogram = Histogram.CreateHistogram(256, 0, 256);
                using (countRateHistogram.LockForBatchUpdates())
                {
                    // Ranges are loaded with their definition's solid solution included. Wait
                    // blocks until the asynchronous render ends and surfaces its failures wrapped
                    // in an AggregateException.
                    renderer.Render(context, factory, context.CompositionalRanges.Include(r => r.SolidSolutionCompositionalRangeDefinition.SolidSolution).ToList(), args[1], imageSize, countRateHistogram, CancellationToken.None).Wait();
                }

                // Only non-empty bins are printed, as index:count pairs such as "3:12 7:1".
                Console.WriteLine("count rate histogram: " + string.Join(" ", countRateHistogram.Y.Select((count, bin) => new { bin, count }).Where(h => h.count > 0).Select(h => $"{h.bin}:{h.count}")));
            }

            // Runs after the context is disposed, so only files on disk are read.
            PrintPyramids(args[1]);
            return 0;
        }

        [Verb("render-porosity", "IMAGES WIDTH HEIGHT X,Y,W,H[:PX,PY,PW,PH] ...  the particles' fragments (X,Y,W,H) with their porous part (PX,PY,PW,PH, relative to the fragment): write the porosity pyramid into IMAGES and print its grey levels")]
        static int RenderPorosity(string[] args)
        {
            var imageSize = new Size(int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture));
            var particles = args.Skip(3).Select(PorousParticle).ToList();
            var pyramidFactory = new PorosityPyramidFactory(new FileSystem(), args[0], imageSize);
            // Removes any earlier porosity pyramid, so the listing afterwards shows only this
            // run's output.
            pyramidFactory.DeletePorosityPyramid();
            // The generator clears the program's pyramid image cache through the service locator.
            var cache = new PyramidImageCache();
            var builder = new ContainerBuilder();
            builder.RegisterInstance(cache);
            var container = builder.Build();
            // The locator provider is process-wide state; the container resolves only this one
            // cache instance, the same one handed to GetPyramid.
            ServiceLocator.SetLocatorProvider(() => new AutofacServiceLocator(container));
            // Disposing the pyramid ends writing before PrintPyramids reads the folder.
            using (var pyramid = pyramidFactory.GetPyramid(cache))
            {
                new PorosityImageGenerator().GeneratePorosityImage(particles, new NullProgressDisplay(), pyramid);
            }

            PrintPyramids(args[0]);
            return 0;
        }

        private sealed class ClassifiedPoint
        {
            public Rectangle Region;
            public string Mineral;
            public double CountRate;
            public double Confidence;
        }

        private static Rectangle ParseRectangle(string text)
        {
            // Expects "X,Y,W,H". Fewer than four numbers throws IndexOutOfRangeException, and
            // extra numbers are ignored.
            var n = text.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Rectangle(n[0], n[1], n[2], n[3]);
        }

        private static ClassifiedPoint ParsePoint(string arg)
        {
            // A point without '=' or with fewer than three ':' values throws
            // IndexOutOfRangeException.
            var parts = arg.Split('=');
            var values = parts[1].Split(':');
            return new ClassifiedPoint
            {
                Region = ParseRectangle(parts[0]),
                Mineral = values[0],
                CountRate = double.Parse(values[1], CultureInfo.InvariantCulture),
                Confidence = double.Parse(values[2], CultureInfo.InvariantCulture)
            };
        }

#pragma warning disable 612, 618 // entities built as the database loads them
        /// <summary>
        /// The mineral's compositional range in the database, stored there first when missing.
        /// </summary>
        private static CompositionalRange Range(IXRayDbContext context, string name)
        {
            // All ranges are read into memory, and the name is compared against the encompassing
            // solid solution's text in C#.
            var stored = context.CompositionalRanges.ToList().FirstOrDefault(r => r.EncompassingSolidSolution.AsString == name);
            if (stored != null)
            {
                return stored;
            }

            // A missing mineral gets its own solid solution and a category of the same name, under
            // group level "Group" of grouping "Minerals".
            var solidSolution = new SolidSolution(name, new Category(name, null, new GroupingLevel { Name = "Group", MineralGrouping = new MineralGrouping { Name = "Minerals" } }));
            var range = CompositionalRange.CreateFullRange(name, Color.Gray);
            // The definition lists only this range, so it covers the whole solid solution.
            range.SetSolidCompositionalRangeForTests(new SolidSolutionCompositionalRangeDefinition(solidSolution, new List<CompositionalRange> { range }));
            context.CompositionalRanges.Add(range);
            // Saved at once, so a later lookup for the same name finds the stored range.
            context.SaveChanges();
            return range;
        }

        private static Particle PorousParticle(string arg)
        {
            var parts = arg.Split(':');
            var bounds = ParseRectangle(parts[0]);
            // The fragment has the particle's bounds, and each particle gets a fresh random Guid.
            var fragment = new ParticleFragment(new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height), null, null, new Point[0]);
            var particle = new Particle(Guid.NewGuid(), bounds, new List<ParticleFragment> { fragment });
            // Without a ":PX,PY,PW,PH" part the fragment carries no porosity.
            if (parts.Length > 1)
            {
                var pores = ParseRectangle(parts[1]);
                // The mask is indexed [row, column, channel] within the fragment. For example,
                // "0,0,4,4:1,1,2,2" marks rows 1-2 and columns 1-2, so 4 of 16 pixels are 255. A
                // pore rectangle reaching past the fragment throws IndexOutOfRangeException.
                var mask = new byte[bounds.Height, bounds.Width, 1];
                for (var y = pores.Top; y < pores.Bottom; y++)
                {
                    for (var x = pores.Left; x < pores.Right; x++)
                    {
                        mask[y, x, 0] = 255;
                    }
                }
                fragment.SetPorosity(new ParticleFragmentPorosity(fragment, mask));
            }
            return particle;
        }
#pragma warning restore 612, 618

        /// <summary>
        /// Each point becomes a measured point of one tile set and its classification, written with
        /// the project's batch writers.
        /// </summary>
        private static void StoreClassifiedPoints(IXRayDbContext context, IList<ClassifiedPoint> points, IDictionary<string, CompositionalRange> minerals)
        {
            // Points go to the first stored tile set; only an empty database gets a new grid tile
            // set with fixed configuration values.
            var tileSet = context.TileSets.FirstOrDefault();
            if (tileSet == null)
            {
                tileSet = new TileSet(Guid.NewGuid(), new SystemConfiguration("SEM", "EDS", 15), 1, 0.13, 1, 0, 1, 10, 100, 100, 256, 100, 100) { MeasurementMode = TileSet.MeasurementModes.Grid };
                context.TileSets.Add(tileSet);
                context.SaveChanges();
            }

            // One measured point per classified point at the region's top-left corner.
            // Classifications pair with them by list index.
            var measured = points.Select(p => MeasuredPoint.CreateNew(tileSet.Id, Point.Empty, p.Region.Location, p.Region, null, null, 0, 1, 1)).ToList();
            var classifications = points.Select((p, i) =>
            {
                var range = minerals[p.Mineral];
                var composition = new Dictionary<SolidSolutionCompositionalRangeId, CompositionResult> { { range.GetTypeSafeId, new CompositionResult(1.0, PointF.Empty) } };
                // The composition gives the whole point to its single range. The pixel count is
                // the region's area, for example 5×5 gives 25.
                return new PixelClassification(measured[i].Id, p.CountRate, p.Confidence, composition, range, p.Region.Location, p.Region, p.Region.Width * p.Region.Height);
            }).ToList();
            // The acquisition writer's using block ends before the classifications, which carry
            // the measured points' ids, are written.
            using (var writer = new BatchAcquisitionWriter(context))
            {
                writer.EnqueueData(measured, new QuantifiedElement[0]);
            }

            // All classifications are written in one transaction and committed together.
            using (var transaction = context.OpenConnectionAndBeginTransaction())
            {
                new BatchPixelClassificationWriter(context, transaction).WriteToDb(classifications);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Every pyramid written under the folder with its stored size and tiles. Its grey levels are
        /// read with "pyramid-raw DIR" (raw pyramid access) in a process of its own: reading tiles
        /// back in the process that wrote them corrupts libgdiplus' heap under Mono now and then.
        /// </summary>
        private static void PrintPyramids(string folder)
        {
            // Each directory holding a pyramid definition file is one pyramid, listed in ordinal
            // order so the output is stable between runs.
            foreach (var directory in Directory.GetFiles(folder, Rendario.Common.Pyramid.ImagePyramid.DefinitionFileName, SearchOption.AllDirectories).Select(Path.GetDirectoryName).OrderBy(d => d, StringComparer.Ordinal))
            {
                var parameters = GrayScalePyramid.GetPyramidParameters(directory);
                // Tile files are counted recursively, so a pyramid folder's count also includes
                // the .tif files of any pyramid nested below it.
                var tiles = Directory.GetFiles(directory, "*.tif", SearchOption.AllDirectories).Length;
                Console.WriteLine($"{directory}: {parameters.ImageSize.Width}x{parameters.ImageSize.Height}, {tiles} tile files");
            }
        }
    }
}
