/*
 * Presents a QEMSCAN project file as a measurement data source whose data folder is the project
 * file's directory. CreateAndMigrate runs on a thread-pool task: it checks the project file
 * through the given file system, builds the source and calls Initialize. Initialize must run
 * before the guid-based members hold real values. It opens a database factory on the data folder,
 * migrates it with a busy message shown during the migration, and reads the first tile set's id
 * and sample name over a read-only connection. Failures surface as InvalidDatasetException and are
 * carried by the returned task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace Welteren.Data.Import.Qemscan
{
    /// <summary>
    /// A QEMSCAN measurement: the project file (.nxd) with the measurement database and X-ray file
    /// in the folder beside it. The measurement's guid is its tile set's id in that database.
    /// </summary>
    public class QemScanDataSource : IMeasurementDataSource
    {
        /// <summary>
        /// Title and DebugId are derived from this path as given.
        /// </summary>
        private readonly string _projectFile;
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        /// <summary>
        /// May be null; the migration handlers call it with ?. so no message is shown then.
        /// </summary>
        private readonly IMessageDisplayer _ui;

        public QemScanDataSource(string projectFile, IXRayDbContextFactoryFactory dbContextFactoryFactory, IMessageDisplayer ui)
        {
            _projectFile = projectFile;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _ui = ui;
            // GetFullPath makes a relative path absolute before the directory is taken; for
            // example C:\p\a.nxd gives C:\p.
            DataFolder = Path.GetDirectoryName(Path.GetFullPath(projectFile));
        }

        /// <summary>
        /// Checks the project file is there, then migrates the measurement database to the latest
        /// version (showing a busy message while a migration runs) and reads its tile set.
        /// </summary>
        public static Task<QemScanDataSource> CreateAndMigrate(string projectFile, IFileSystem fileSystem,
            IXRayDbContextFactoryFactory dbContextFactoryFactory, IMessageDisplayer ui)
        {
            // The file check, migration and reads run off the caller's thread, and exceptions
            // thrown here reach the caller when the task is awaited.
            return Task.Run(() =>
            {
                if (!fileSystem.FileExists(projectFile))
                {
                    throw new InvalidDatasetException($"The QEMSCAN project {projectFile} does not exist", new FileNotFoundException(projectFile));
                }

                var dataSource = new QemScanDataSource(projectFile, dbContextFactoryFactory, ui);
                // Without this call, MeasurementGuid stays Guid.Empty and TileSetName stays null.
                dataSource.Initialize();
                return dataSource;
            });
        }

        /// <summary>
        /// Guid.Empty until Initialize sets it; Id, Guid(), TileSetId and DebugId all read it.
        /// </summary>
        public Guid MeasurementGuid { get; private set; }
        public string DataFolder { get; }
        public string Id => MeasurementGuid.ToString();
        /// <summary>
        /// A project file named Sample7.nxd gives the title Sample7.
        /// </summary>
        public string Title => Path.GetFileNameWithoutExtension(_projectFile);
        public string DebugId => $"QEMSCAN project: {_projectFile}, TileSetId: {MeasurementGuid}";
        public Guid Guid() => MeasurementGuid;
        public string ProcessedFolderOverride => null;
        public string DisplayName => Title;
        public string GetProcessedFolderPrefix() => "data";
        public string XRayFile => Path.Combine(DataFolder, "XRayData.isdx");
        public Guid TileSetId => MeasurementGuid;
        public string TileSetName { get; private set; }

        public void Initialize()
        {
            var factory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(DataFolder);
            // A missing database file stops here, before any handler is attached or migration
            // runs.
            if (!factory.DatabaseFileExists)
            {
                throw new InvalidDatasetException($"The QEMSCAN project {_projectFile} has no measurement database", null);
            }
            // The handlers are attached before MigrateToLatest so that the busy message opens and
            // closes around the migration; false asks for no percentage progress.
            factory.OnStartDataMigration += () => _ui?.ShowBusyMessage("Migrating", $"Migrating {Title} to the current version", false);
            factory.OnEndDataMigration += () => _ui?.CloseBusyMessage();
            factory.MigrateToLatest();
            // The read-only connection is only used for reading, and only the first tile set
            // returned is taken.
            using (var dbContext = factory.Connect(DbConnectMode.ReadOnly))
            {
                var tileSet = dbContext.TileSets.FirstOrDefault();
                if (tileSet == null)
                {
                    throw new InvalidDatasetException($"The QEMSCAN project {_projectFile} holds no measurement", null);
                }
                MeasurementGuid = tileSet.Id;
                TileSetName = tileSet.Sample;
            }
            // Runs after the using block has disposed the read-only context.
            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
        }
    }
}
