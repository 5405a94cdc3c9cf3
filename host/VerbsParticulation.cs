using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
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
    /// (ParticulationRunner), and the pores of the stored particles (PorosityService).
    /// </summary>
    public static class VerbsParticulation
    {
        [Verb("particulate", "PROJECT TILESET THRESHOLD  split the tile set's BSE image (grey level at or above THRESHOLD) into particles as the analysis does (the engine's IParticulationRunner, porosity off), store them in its database and print the stored particles")]
        static int Particulate(string[] args)
        {
            using (var bootstrapper = VerbsEngine.CreateBootstrapper())
            {
                var factories = bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>();
                var source = Source(args, factories);
                var runner = bootstrapper.Container.GetInstance<IParticulationRunner>();
                var particles = runner.Run(source, source.TileSetId, double.Parse(args[2], CultureInfo.InvariantCulture), PorositySettings.Disabled, new NullProgressDisplay()).Result;
                runner.SaveParticlesToDatabase(source.DataFolder, source.TileSetId, particles, new NullProgressDisplay());

                var stored = new ParticleReader(factories.Create(source.DataFolder)).ReadAllParticlesAndDetachFromContext();
                Console.WriteLine($"{particles.Length} particles found, {stored.Length} stored");
                foreach (var particle in stored.OrderBy(p => p.RegionBounds.Y).ThenBy(p => p.RegionBounds.X))
                {
                    var bounds = particle.RegionBounds;
                    var properties = particle.PropertyData;
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "particle at {0},{1} size {2}x{3}: {4} fragment(s), area {5:0.###} um^2, perimeter {6:0.###} um, ESD {7:0.###} um",
                        bounds.X, bounds.Y, bounds.Width, bounds.Height, particle.ParticleFragments.Count, properties.PixelAreaIncludingInternalPorosity, properties.PerimeterLength, properties.ESD));
                }
            }

            return 0;
        }

        [Verb("porosity", "PROJECT TILESET THRESHOLD [Mineral|Analytical]  find the pores of the stored particles as the analysis does (the engine's IPorosityService: grey level below THRESHOLD inside the particle's convex hull, and its outline for Analytical samples) in the result BSE image, store them and print each fragment's pores")]
        static int Porosity(string[] args)
        {
            using (var bootstrapper = VerbsEngine.CreateBootstrapper())
            {
                var factories = bootstrapper.Container.GetInstance<IXRayDbContextFactoryFactory>();
                var source = Source(args, factories);
                var settings = new PorositySettings(true, int.Parse(args[2], CultureInfo.InvariantCulture),
                    args.Length > 3 ? (SampleType)Enum.Parse(typeof(SampleType), args[3]) : SampleType.Mineral);

                // The analysis copies the measurement's BSE image into its results (the result images builder); this
                // stands in for that copy when the measurement has not been analysed.
                var resultBse = Path.Combine(source.PyramidFolder(), Rendario.Applications.WelterenMineral.BasicTypes.TextureLayer.Bse.FolderName);
                if (!Directory.Exists(resultBse))
                {
                    CopyDirectory(BsePyramid.MapsOutputDirectory(source.DataFolder, source.Id), resultBse);
                }

                var porosityService = bootstrapper.Container.GetInstance<IPorosityService>();
                var particles = new ParticleReader(factories.Create(source.DataFolder)).ReadAllParticlesAndDetachFromContext();
                var porosity = porosityService.FindPorosityInParticles(source, particles, settings);
                porosityService.SaveToDb(source.DataFolder, porosity);

                Console.WriteLine($"{porosity.Count} fragment(s) with pores");
                foreach (var fragmentPorosity in porosity.OrderBy(p => p.Fragment.GlobalBounds.Y).ThenBy(p => p.Fragment.GlobalBounds.X))
                {
                    var bounds = fragmentPorosity.Fragment.GlobalBounds;
                    var mask = fragmentPorosity.Mask.RepresentedRegionMask;
                    var pores = Enumerable.Range(0, mask.GetLength(0)).SelectMany(y => Enumerable.Range(0, mask.GetLength(1)).Where(x => mask[y, x, 0] != 0).Select(x => $"{bounds.X + x},{bounds.Y + y}")).ToList();
                    Console.WriteLine($"fragment at {bounds.X},{bounds.Y} size {bounds.Width}x{bounds.Height}: {pores.Count} pore pixel(s) {string.Join(" ", pores)}");
                }
            }

            return 0;
        }

        private static MapsDataSource Source(string[] args, IXRayDbContextFactoryFactory factories)
        {
            var project = Path.GetFullPath(args[0]);
            return new MapsDataSource(project, Guid.Parse(args[1]), Path.GetFileNameWithoutExtension(project), "Tile set", factories);
        }

        private static void CopyDirectory(string from, string to)
        {
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
