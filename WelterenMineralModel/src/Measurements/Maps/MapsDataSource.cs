/*
 * Describes one tile set of a Maps project as a measurement source: it finds the folder holding
 * the tile set's X-ray database and files, and maps the external tile set GUID to the database's
 * own id. The constructor fixes the data folder by probing several plugin folder layouts, and may
 * rename a folder on disk while doing so. Initialize must then be called to migrate the database
 * and update TileSetId from the lookup table; DataFolder does not change afterwards. Migration
 * notifications from the database factory are re-raised through this object's own event.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace WelterenMineralModel.Measurements.Maps
{
    public class MapsDataSource : IMeasurementDataSource
    {
        private readonly string _mapsProjectFile;
        /// <summary>
        /// Starts as the external GUID and may be replaced by Initialize; ExternalTileSetGuid keeps
        /// the value passed to the constructor.
        /// </summary>
        private Guid _tileSetId;
        private readonly string _mapsProjectName;
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly string _dataFolder;

        public Guid ExternalTileSetGuid { get; private set; }

        /// <summary>
        /// Id follows TileSetId, so it can change after Initialize, while the data folder name was
        /// derived from the external GUID at construction.
        /// </summary>
        public string Id => this.TileSetId.ToString();
        public string Title => $"{_mapsProjectName} {this.TileSetName}";

        public string DebugId => $"Maps project: {_mapsProjectFile}, TileSetId: {this.TileSetId} (external: {this.ExternalTileSetGuid})";
        public Guid TileSetId => _tileSetId;
        public string TileSetName { get; }

        public string DataFolder
        {
            get
            {
                return _dataFolder;
            }
        }

        /// <summary>
        /// Path of the X-ray spectrum file inside the data folder; MapsMeasurementData hands this
        /// path to MapsXRayReader.
        /// </summary>
        public string XRayFile => Path.Combine(_dataFolder, "XRayData.isdx");
        public string ProcessedFolderOverride => null;
        public string DisplayName => $"{_mapsProjectName} {this.TileSetName}";

        public MapsDataSource(string mapsProjectFile, Guid tileSetId, string mapsProjectName, string tileSetName,
            IXRayDbContextFactoryFactory dbContextFactoryFactory)
        {
            this.ExternalTileSetGuid = tileSetId;
            this._tileSetId = tileSetId;
            _mapsProjectFile = mapsProjectFile;
            _mapsProjectName = mapsProjectName;
            this.TileSetName = tileSetName;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            // Runs while Id still equals the external GUID, so folder names are built from the
            // first eight characters of the external id.
            _dataFolder = GetDataFolder(mapsProjectFile, this.Id, _dbContextFactoryFactory);
        }


        // because this makes db changes (depending on the migrations pending), we are not doing it in the constructor as that is generally called from
        // the ui thread which means that we could block the ui for a long time.
        public void Initialize()
        {
            var factory = _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(_dataFolder);
            // Subscribed before MigrateToLatest so listeners hear about a migration before it
            // runs.
            factory.MigrationIsAboutToHappen += Factory_MigrationIsAboutToHappen;
            factory.MigrateToLatest();
            using (var dbContext = factory.Connect())
            {
                // set the tileset id in case it has been migrated by the call to migrate to latest db.
                var tileSetIdlookup =
                    dbContext.TileSetIdLookup.FirstOrDefault(lookup => lookup.ExternalId == this._tileSetId);
                // The lookup is read only after migration, because migration may be what fills
                // TileSetIdLookup; with no matching row the external GUID stays the id.
                if (tileSetIdlookup != null)
                {
                    this._tileSetId = tileSetIdlookup.TileSet_Id;
                }
            }

            XRayDbContextFactory.ReleaseXrayDatabaseLocks();
        }


        private void Factory_MigrationIsAboutToHappen(object sender, Rendario.Applications.WelterenMineral.Utils.Databases.MigrationEventArgs e)
        {
            // Re-raises the factory's event with this data source as sender, passing the original
            // event args through.
            MigrationIsAboutToHappen?.Invoke(this, e);
        }

        public event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        /// <summary>
        /// Probes in order: an eight-character folder under the Mineralogy subfolder, then under
        /// Analytics, then the GUID-named plugin folder itself if it already holds a measurement
        /// database, and finally an eight-character folder inside that GUID-named folder. Example:
        /// a tile set id starting 1a2b3c4d, with neither of the first two folders present and no
        /// database in the plugin folder, resolves to PluginData\&lt;guid folder&gt;\1a2b3c4d.
        /// </summary>
        public static string GetDataFolder(string mapsProjectFile, string tileSetId,
            IXRayDbContextFactoryFactory dbContextFactoryFactory)
        {
            // check for Mineralogy name
            var pluginFolder = Path.Combine(Path.GetDirectoryName(mapsProjectFile), "PluginData\\Mineralogy");
            var oldDataPath = GetDataPath(pluginFolder, tileSetId);
            if (Directory.Exists(oldDataPath))
            {
                return oldDataPath;
            }

            // check for Analytics name
            pluginFolder = Path.Combine(Path.GetDirectoryName(mapsProjectFile), "PluginData\\Analytics");
            var oldAnalyticsPath = GetDataPath(pluginFolder, tileSetId);
            if (Directory.Exists(oldAnalyticsPath))
            {
                return oldAnalyticsPath;
            }

            // check for MDA plugin guid
            pluginFolder = Path.Combine(Path.GetDirectoryName(mapsProjectFile), "PluginData\\726782a4-563b-40ed-9c4c-0365b69fdfbc");
            // In this layout the database sits directly in the plugin folder, so every tile set of
            // the project resolves to that same folder.
            if (IsOldPluginFolder(mapsProjectFile, dbContextFactoryFactory))
            {
                return pluginFolder;
            }

            var oldTileSetDataPath = Path.Combine(pluginFolder, tileSetId);
            var newPath = GetDataPath(pluginFolder, tileSetId);

            // The lock is static, so the check-and-rename is serialized across all instances in
            // the process.
            lock (_lockObj)
            {
                // A folder named with the full tile set id is renamed to the eight-character form;
                // when no such folder exists the new path is returned even if it does not exist
                // yet.
                if (Directory.Exists(oldTileSetDataPath))
                {
                    try
                    {
                        Directory.Move(oldTileSetDataPath, newPath);
                    }
                    catch (IOException )
                    {
                        //If the folder couldn't be moved it is already held open by something, so enough to return it here.
                        return oldTileSetDataPath;
                    }
                }
            }

            return newPath;
        }

        private static readonly object _lockObj = new object();

        /// <summary>
        /// Uses the first eight characters of the id as folder name; a string shorter than eight
        /// characters throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetDataPath(string pluginFolder, string tileSetId)
        {
            return Path.Combine(pluginFolder, tileSetId.Substring(0, 8));
        }

        /// <summary>
        /// Returns Id when the project's GUID-named plugin folder holds a database, otherwise the
        /// fixed prefix "data".
        /// </summary>
        public string GetProcessedFolderPrefix()
        {
            // MDA old plugin folder guid.
            if (IsOldPluginFolder(_mapsProjectFile, _dbContextFactoryFactory))
            {
                return Id;
            }

            return "data";
        }

        /// <summary>
        /// Decides only by whether the factory reports an existing database file in the GUID-named
        /// plugin folder.
        /// </summary>
        private static bool IsOldPluginFolder(string mapsProjectFile, IXRayDbContextFactoryFactory dbContextFactoryFactory)
        {
            var oldPluginFolder =
                Path.Combine(Path.GetDirectoryName(mapsProjectFile), "PluginData\\726782a4-563b-40ed-9c4c-0365b69fdfbc"); // old mda guid
            var factory = dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(oldPluginFolder);
            var oldPluginExists = factory.DatabaseFileExists;
            return oldPluginExists;
        }

        /// <summary>
        /// Same value as TileSetId, so it reflects any change made by Initialize.
        /// </summary>
        public Guid Guid()
        {
            return TileSetId;
        }
    }
}
