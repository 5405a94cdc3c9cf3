/*
 * Prints a measurement's bulk modal mineralogy, element deportment and particle and grain size
 * measures to the console. BulkMineralogy opens the folder's measurement database, resolves its
 * tile set and mineral database, and hands all three to one factory. Area percentages come from
 * that factory, and weight percentages and the computed deportment are derived from them. The
 * stored deportment, particles and grains are read back through the same factory under one
 * cancellation source. Name and Format give every printed mineral name and number the same shape.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using QemScan.SampleMeasurement;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Database;
using Welteren.Report.Calculations;
using WelterenAppLib;
using WelterenMineralModel.MineralDatabase;
using WelterenMineralModel.SampleProperties;

namespace Host
{
    /// <summary>
    /// Bulk mineralogy of a measurement (part 023's BulkMIneralogyFactory): the bulk areas and weights per mineral, each
    /// element's deportment over the minerals, the deportment the classification stored, and the particles and grains
    /// with their size measures as the morphology reports load them.
    /// </summary>
    public static class VerbsSizes
    {
        /// <summary>
        /// args[0] is the measurement folder and args[1] is either a minerals JSON file or a
        /// reference database; both are passed on to VerbsReports.Minerals together with the tile
        /// set id.
        /// </summary>
        [Verb("bulk-mineralogy", "FOLDER MINERALS.json|REFDB  bulk modal mineralogy of the measurement in FOLDER against the minerals of MINERALS.json or, classified with measurement-classify, of its reference database REFDB (area and weight % per mineral), element deportment over the minerals (computed, and as stored), and its particles and grains with their sizes (grains need the measurement's X-ray data file)")]
        static int BulkMineralogy(string[] args)
        {
            var factory = VerbsReports.MeasurementDb(args[0]);
            var tileSetId = VerbsReports.TileSetId(factory);
            var database = VerbsReports.Minerals(args[0], tileSetId, args[1]);
            // A null mineral database ends the verb with exit code 1 before any factory is built,
            // and nothing further is printed here.
            if (database == null)
            {
                return 1;
            }

            // XrayIO is supplied as a delegate, so the factory can create instances when it needs
            // them; the file system and the .msa extension go in alongside it.
            var bulkMineralogy = new BulkMIneralogyFactory(factory, database, tileSetId, () => new XrayIO(), new FileSystem(), ".msa");
            var area = bulkMineralogy.LoadBulkModalMineralogyFromDatabase();
            // Weights are derived from the area result and the database; the loop below looks up
            // each area key in the weight values, so it assumes both hold the same minerals.
            var weight = new BulkMineralWeight(area, database);
            Console.WriteLine("mineral: area % / weight %");
            foreach (var entry in area.BulkValuePercent.Keys)
            {
                // Fractions are scaled to percent before formatting: an area fraction of 0.1234
                // prints as 12.34, and 0.5 prints as 50.
                Console.WriteLine($"  {Name(entry)}: {Format(100 * area.BulkValuePercent[entry])} / {Format(100 * weight.BulkValuePercent[entry])}");
            }

            var deportmentFactory = new DeportmentFactory();
            Console.WriteLine("element deportment (% of the element in each mineral):");
            foreach (var deportment in deportmentFactory.CalculateFullDeportment(weight))
            {
                Console.WriteLine($"  {deportment.Element.Symbol}: " + string.Join(", ", deportment.Deportment.Select(d => $"{Name(d.Key)} {Format(100 * d.Value)}")));
            }

            // The one cancellation source is shared by the stored-deportment, particle and grain
            // loads; it is only passed along and is disposed when the block ends.
            using (var cancellation = new CancellationTokenSource())
            {
                var stored = bulkMineralogy.LoadBulkDeportmentFromDatabase(deportmentFactory, cancellation);
                Console.WriteLine($"stored deportment: {stored.Count} elements");
                foreach (var deportment in stored.Values)
                {
                    Console.WriteLine($"  {deportment.Element.Symbol}: " + string.Join(", ", deportment.Deportment.Select(d => $"{Name(d.Key)} {Format(100 * d.Value)}")));
                }

                // LoadParticles returns a loader, and that loader's own LoadParticles produces the
                // array that is printed.
                var particles = bulkMineralogy.LoadParticles(cancellation).LoadParticles();
                Console.WriteLine($"particles {particles.Length}: area um2, ECD, long axis, ellipse minor axis, weight");
                foreach (var particle in particles)
                {
                    Console.WriteLine($"  {particle.ParticleId}: {Format(particle.PixelAreaIncludingInternalPorosityMicronsSquared)} {Format(particle.EquivalentCircleDiameter)} {Format(particle.LongAxis)} {Format(particle.EquivalentEllipseMinorAxis)} {Format(particle.Weight)}");
                }

                // Null grain entries are dropped before counting, so the printed count covers only
                // the grains that are listed.
                var grains = bulkMineralogy.LoadGrains(cancellation).LoadGrains().Where(g => g != null).ToList();
                Console.WriteLine($"grains {grains.Count}: mineral, area um2, ECD, long axis, ellipse minor axis");
                foreach (var grain in grains)
                {
                    Console.WriteLine($"  {grain.GrainId} {grain.MineralName}: {Format(grain.PixelAreaIncludingInternalPorosityMicronsSquared)} {Format(grain.EquivalentCircleDiameter)} {Format(grain.LongAxis)} {Format(grain.EquivalentEllipseMinorAxis)}");
                }
            }

            return 0;
        }

        /// <summary>
        /// Mineral names are taken at the solid-solution reporting level, both for the percentage
        /// lines and for the deportment lines.
        /// </summary>
        private static string Name(CompositionalRangeEntry entry) => entry.Name[MineralDatabaseHierarchy.ReportingLevel.SolidSolution];

        /// <summary>
        /// The invariant culture keeps a decimal point whatever the machine's locale; at most two
        /// decimals are shown and trailing zeros are dropped, so 3.10 prints as 3.1 and 2.0 as 2.
        /// </summary>
        private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
