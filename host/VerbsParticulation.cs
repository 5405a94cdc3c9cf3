/*
 * Console verbs that detect particles and find pores in a measurement, using services taken from
 * the engine's dependency container. Both verbs build a MapsDataSource from the project path and
 * tile-set id. Whenever pores are looked for, Settings first makes sure the result pyramid holds a
 * BSE image, copying the measurement's own BSE pyramid there if needed. particulate runs the
 * particulation runner, optionally cancels it, saves a completed run and prints the particles read
 * back. porosity finds pores in the stored particles through the porosity service or the runner
 * and saves them. porosity, and particulate when porosity is on, end by printing the porosity
 * stored in the database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.ParticleReading;
using Welteren.Report.Types;
using WelterenMineralModel;
using WelterenMineralModel.Measurements;
using WelterenMineralModel.Measurements.Maps;
using WelterenMineralModel.Reporting;

namespace Host
{
    /// <summary>
    /// Post-processing of a measurement (part 023), with the services the engine's container (016
    /// Bootstrapper) gives: its BSE image split into particles stored in its database
    /// (ParticulationRunner, with porosity on or cancelled), and the pores of the stored particles
    /// (PorosityService, or the runner's).
    /// </summary>
    public static class VerbsParticulation
    {
        [Verb("particulate", "PROJECT TILESET THRESHOLD [--porosity PORE_THRESHOLD [Mineral|Analytical]] [--cancel]  split the tile set's BSE image (grey level at or above THRESHOLD) into particles as the analysis does (the engine's IParticulationRunner), store them in its database and print the stored particles. --porosity: with porosity on, the pores of each fragment (as the porosity verb finds them) found as the particles are made and stored with them. --cancel: cancel the running particulation at once (CancelParticleGenerationTask; CancelPorosityGenerationTask with --porosity)")]
        static int Particulate(string[] args)
        {
            // The bootstrapper owns the container and is disposed at the end, so every service is
            // used inside this block.
            using (var bootstrapper = VerbsEngine.CreateBootstrapper())
            {
                var factories = bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>();
                var source = Source(args, factories);
                // The arguments after --porosity go to Settings: the pore threshold, then
                // optionally the sample type. Without the flag, porosity is disabled and the
                // result pyramid is left untouched.
                var at = Array.IndexOf(args, "--porosity");
                var settings = at < 0 ? PorositySettings.Disabled : Settings(source, args.Skip(at + 1).ToArray());
                var runner = bootstrapper.Container.GetInstance<IParticulationRunner>();
                // THRESHOLD is args[2], parsed with the invariant culture. Run returns a task that
                // is either waited for or cancelled below.
                var run = runner.Run(source, source.TileSetId, double.Parse(args[2], CultureInfo.InvariantCulture), settings, new NullProgressDisplay());
                if (args.Contains("--cancel"))
                {
                    // As the application's cancel button: the runner's own cancel, waited for.
                    var cancelled = settings.Enabled ? ((ParticulationRunner)runner).CancelPorosityGenerationTask() : runner.CancelParticleGenerationTask();
                    try
                    {
                        (cancelled ?? run).Wait();
                    }
                    catch (AggregateException e)
                    {
                        // A cancelled wait surfaces as an AggregateException, and the type of its
                        // inner exception is printed.
                        Console.WriteLine($"particulation cancelled: {e.InnerException.GetType().Name}");
                    }
                }
                else
                {
                    run.Wait();
                }

                // A cancelled run stores nothing: the particles stored before stay.
                var found = run.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? run.Result : null;
                // found stays null unless the run ran to completion, in which case the count
                // prints "no".
                if (found != null)
                {
                    runner.SaveParticlesToDatabase(source.DataFolder, source.TileSetId, found, new NullProgressDisplay());
                }

                // The listing is read back from the database rather than taken from found.
                var stored = new ParticleReader(factories.Create(source.DataFolder)).ReadAllParticlesAndDetachFromContext();
                Console.WriteLine($"{found?.Length.ToString() ?? "no"} particles found, {stored.Length} stored");
                // Particles are listed top to bottom, then left to right, by their bounds.
                foreach (var particle in stored.OrderBy(p => p.RegionBounds.Y).ThenBy(p => p.RegionBounds.X))
                {
                    var bounds = particle.RegionBounds;
                    var properties = particle.PropertyData;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "particle at {0},{1} size {2}x{3}: {4} fragment(s), area {5:0.###} um^2, perimeter {6:0.###} um, ESD {7:0.###} um",
                        bounds.X, bounds.Y, bounds.Width, bounds.Height, particle.ParticleFragments.Count, properties.PixelAreaIncludingInternalPorosity, properties.PerimeterLength, properties.ESD));
                }

                // The stored porosity is printed only when porosity was enabled.
                if (settings.Enabled)
                {
                    PrintStoredPorosity(factories, source);
                }
            }

            return 0;
        }

        [Verb("porosity", "PROJECT TILESET THRESHOLD [Mineral|Analytical] [--runner]  find the pores of the stored particles as the analysis does (the engine's IPorosityService: grey level below THRESHOLD inside the particle's convex hull, and its outline for Analytical samples) in the result BSE image, store them and print each fragment's pores. --runner: through the engine's particulation runner (ParticulationRunner.FindPorosityInAllParticles, SavePorosityToDatabase)")]
        static int Porosity(string[] args)
        {
            using (var bootstrapper = VerbsEngine.CreateBootstrapper())
            {
                var factories = bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>();
                var source = Source(args, factories);
                // Settings receives the arguments from index 2: THRESHOLD, then the optional
                // sample type. With "P T 60 --runner", args[3] is "--runner", it fails to parse as
                // a type, and Mineral is used.
                var settings = Settings(source, args.Skip(2).ToArray());
                IReadOnlyCollection<ParticleFragmentPorosity> porosity;
                if (args.Contains("--runner"))
                {
                    // The runner path finds and saves the porosity itself.
                    var runner = (ParticulationRunner)bootstrapper.Container.GetInstance<IParticulationRunner>();
                    porosity = runner.FindPorosityInAllParticles(source, settings);
                    runner.SavePorosityToDatabase(source.DataFolder, porosity, new NullProgressDisplay());
                }
                else
                {
                    var porosityService = bootstrapper.Container.GetInstance<IPorosityService>();
                    // The service path reads the stored particles first, detached from their
                    // context, and hands them to the service.
                    var particles = new ParticleReader(factories.Create(source.DataFolder)).ReadAllParticlesAndDetachFromContext();
                    porosity = porosityService.FindPorosityInParticles(source, particles, settings);
                    porosityService.SaveToDb(source.DataFolder, porosity);
                }

                Console.WriteLine($"{porosity.Count} fragment(s) with pores");
                foreach (var fragmentPorosity in porosity.OrderBy(p => p.Fragment.GlobalBounds.Y).ThenBy(p => p.Fragment.GlobalBounds.X))
                {
                    var bounds = fragmentPorosity.Fragment.GlobalBounds;
                    var mask = fragmentPorosity.Mask.RepresentedRegionMask;
                    // The mask is indexed [y, x, 0], rows first. Each non-zero cell becomes a
                    // global pixel by adding the fragment's origin, so a set cell at y=2, x=3 in a
                    // fragment at 100,50 prints "103,52".
                    var pores = Enumerable.Range(0, mask.GetLength(0)).SelectMany(y => Enumerable.Range(0, mask.GetLength(1)).Where(x => mask[y, x, 0] != 0).Select(x => $"{bounds.X + x},{bounds.Y + y}")).ToList();
                    Console.WriteLine($"fragment at {bounds.X},{bounds.Y} size {bounds.Width}x{bounds.Height}: {pores.Count} pore pixel(s) {string.Join(" ", pores)}");
                }

                PrintStoredPorosity(factories, source);
            }

            return 0;
        }

        /// <summary>
        /// The porosity settings of THRESHOLD [Mineral|Analytical]; the analysis copies the measurement's BSE image into its
        /// results (the result images builder), where the porosity is looked for: this stands in for that copy when the
        /// measurement has not been analysed.
        /// </summary>
        private static PorositySettings Settings(MapsDataSource source, string[] args)
        {
            // The result BSE folder is the pyramid folder joined with the BSE layer's folder name.
            // The copy happens only when that folder is absent, so an existing folder is used as
            // it is.
            var resultBse = Path.Combine(source.PyramidFolder(), Rendario.Applications.WelterenMineral.BasicTypes.TextureLayer.Bse.FolderName);
            if (!Directory.Exists(resultBse))
            {
                CopyDirectory(BsePyramid.MapsOutputDirectory(source.DataFolder, source.Id), resultBse);
            }

            // Porosity is enabled with args[0] as the integer threshold. The sample type is
            // args[1] only when Enum.TryParse, case-sensitive here, accepts it; otherwise it is
            // Mineral, so "analytical" also gives Mineral.
            return new PorositySettings(true, int.Parse(args[0], CultureInfo.InvariantCulture),
                args.Length > 1 && Enum.TryParse(args[1], out SampleType type) ? type : SampleType.Mineral);
        }

        /// <summary>
        /// The porosity stored in the measurement database: its fragments and their pore pixels.
        /// </summary>
        private static void PrintStoredPorosity(IXRayDbContextFactoryFactory factories, MapsDataSource source)
        {
            // The Mask blobs are read with a raw read-only command and every non-zero byte is
            // counted as a pore pixel. Masks {0,1,1} and {1,0} print 2 fragments and 3 pore
            // pixels.
            using (var connection = factories.Create(source.DataFolder).ConnectRaw(DbConnectMode.ReadOnly))
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT Mask FROM ParticleFragmentPorosity";
                    var masks = new List<byte[]>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            masks.Add((byte[])reader[0]);
                        }
                    }

                    Console.WriteLine($"stored porosity: {masks.Count} fragment(s), {masks.Sum(m => m.Count(b => b != 0))} pore pixel(s)");
                }
            }
        }

        private static MapsDataSource Source(string[] args, IXRayDbContextFactoryFactory factories)
        {
            // The measurement name is the project file name without its extension. args[1] must
            // parse as a Guid, or Guid.Parse throws FormatException.
            var project = Path.GetFullPath(args[0]);
            return new MapsDataSource(project, Guid.Parse(args[1]), Path.GetFileNameWithoutExtension(project), "Tile set", factories);
        }

        private static void CopyDirectory(string from, string to)
        {
            // Every file under from is copied, recursively, to the same relative path under to,
            // creating folders as needed; empty folders are not recreated. The relative path is
            // cut after from's length plus one separator, so from is expected without a trailing
            // separator.
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Copy without overwrite throws IOException when a target file already
                // exists.
                File.Copy(file, target);
            }
        }
    }
}
