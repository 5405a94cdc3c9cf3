/*
 * Runs a project search from the command line and prints what it finds. It selects SQLite, builds
 * the database context factories, and creates a ProjectFinder over the full path of the first
 * argument. It then waits for the finder's whole project list, prints one line per project, and
 * ends with a summary of the counters the finder keeps while searching. The --classified switch
 * goes to the finder's constructor, and the --reporting switch goes to GetProjectInfo.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using QemScan.SampleMeasurement;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MigratorService;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using WelterenAppLib;
using WelterenMineralModel.Reporting;

namespace Host
{
    /// <summary>
    /// The project search of the reporting screens (ProjectFinder, part 023/Reporting): Maps projects
    /// (MapsProject.xml, one entry per EDS layer), Maps mineralogy data files (.MapsMinData) and
    /// QEMSCAN projects (.nxd beside the measurement database) under a folder.
    /// </summary>
    public static class VerbsFinder
    {
        [Verb("project-find", "FOLDER [--classified] [--reporting]  search FOLDER and its subfolders for Maps projects, Maps mineralogy data files and QEMSCAN projects (ProjectFinder); print each project found and the datasets skipped")]
        static int ProjectFind(string[] args)
        {
            VerbsDatabase.UseSQLite();
            var factories = new XRayDbContextFactoryFactory(new MigratedDatabaseCacheManager(), new VerbsDatabase.NoLogicMigration());
            var finder = new ProjectFinder(Path.GetFullPath(args[0]), CancellationToken.None, args.Contains("--classified"),
                new MeasurementMetadataAccessor(factories, new MeasurementMigratorService()), factories, () => new XrayIO(),
                new FileSystem(), new MapsMineralogyDataFileHandler());
            // ToList gathers the observable's projects into one list, and Wait blocks until the
            // sequence completes, so the counters printed at the end are read only after the
            // search has finished.
            var projects = finder.GetProjectInfo(args.Contains("--reporting")).ToList().Wait();
            foreach (var project in projects)
            {
                // Invariant culture keeps the beam voltage's decimal point the same on every
                // machine, and a project without a recipe prints "-".
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}, tileset {2}, {3} / {4} / {5} kV, recipe {6}, data in {7}",
                    project.GetCombinedName(), project.DataSource.GetType().Name, project.TilesetId,
                    project.SemConfiguration.SemType, project.SemConfiguration.XrayDetector, project.SemConfiguration.BeamVoltageKV,
                    project.RecipeName ?? "-", project.DataSource.DataFolder));
            }

            // The four counters cover datasets that are skipped or flagged and so are not in the
            // list above.
            Console.WriteLine($"{projects.Count} projects; skipped or flagged: {finder.FutureDatasetsFound} from a newer version, {finder.OldIncompatibleDatasetsFound} old incompatible, {finder.CorruptDatasetsFound} corrupt, {finder.MissingSvgDatasetsFound} without grain outlines");
            return 0;
        }
    }
}
