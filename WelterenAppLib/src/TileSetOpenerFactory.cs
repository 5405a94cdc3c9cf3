/*
 * Migrates the X-ray measurement databases of a maps project's EDS tilesets to the current format,
 * then reads summary details of each one. ReadEdsLayersAndMigrate starts one background migration
 * per layer, skipping the layer already loaded, and awaits all of them. It then reads every
 * migrated database in parallel into TileLayerInfo records. Each public entry point first stores a
 * fresh MultiTilesetMigrationPrompt in a field, which the shared MigrationIsAboutToHappen handler
 * reads. The handler asks the user once per call and turns the answer into a cancel flag on every
 * migration event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rendario.Applications.Common;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Common;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using CommonServiceLocator;
using WelterenMineralModel.Measurements;
using WelterenMineralModel.Measurements.Maps;
using GenericDisposable = Rendario.Applications.WelterenMineral.Utils.GenericDisposable;

namespace WelterenAppLib
{
    
    public class TileSetOpenerFactory
    {
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly Func<IXrayIO> _xrayIoFactory;
        private readonly Control _baseWinformControl;
        private readonly IWinFormColourTheme _colourTheme;
        private MultiTilesetMigrationPrompt _tilesetMigrationPrompt;
        private readonly IMessageDisplayer _messageDisplayer;
        /// <summary>
        /// Starts signalled, so the first background thread raising a migration event passes at
        /// once; it then lets only one thread at a time marshal the handler onto the UI thread.
        /// </summary>
        private readonly AutoResetEvent _isMigrationBeingConfirmed = new AutoResetEvent(true);

        public TileSetOpenerFactory(Control baseWinformControl,Func<IXrayIO> xrayIoFactory, 
            IWinFormColourTheme colourTheme, IMessageDisplayer messageDisplayer)
        {
            _baseWinformControl = baseWinformControl;
            // The database factory comes from the service locator, so ServiceLocator.Current must
            // be configured before this constructor runs.
            _dbContextFactoryFactory = ServiceLocator.Current.GetInstance<IXRayDbContextFactoryFactory>();
            _xrayIoFactory = xrayIoFactory;
            _colourTheme = colourTheme;
            _messageDisplayer = messageDisplayer;
        }

        public class EdsLayerMigrationResult
        {
            public List<TileLayerInfo> ExistingEdsLayers { get; set; }
            public bool LoadingCurrentProject { get; set; }
        }

        /// <summary>
        /// Returns null when a migration surfaces OperationCanceledException, for example after the
        /// user declines. Otherwise it returns details for every layer that has a matching tileset
        /// row, plus whether the currently loaded project was among the layers.
        /// </summary>
        public async Task<EdsLayerMigrationResult> ReadEdsLayersAndMigrate(string mapsProjectFile,
            List<TileLayer> edsLayers, IMeasurementDataSource loadedDataSource)
        {
            
            var existingMaps = new EdsLayerMigrationResult
            {
                ExistingEdsLayers = new List<TileLayerInfo>(),
                LoadingCurrentProject = false
            };

            var backgroundDatabaseMigrations = new List<EdsLayerMigration>();

            // The prompt must be in the field before any migration starts, because the event
            // handler reads it; disposing it at the end closes any busy message still shown.
            using (_tilesetMigrationPrompt = new MultiTilesetMigrationPrompt())
            {

                try
                {
                    // Migrations are added to the shared list as they start, so if starting a
                    // later one throws, the finally block still disposes the earlier ones.
                    var migrationTasks = MigrateAllTilesetsToLatestVersionAsync(mapsProjectFile, edsLayers,
                        loadedDataSource, existingMaps, backgroundDatabaseMigrations);

                    try
                    {
                        // An awaited WhenAll rethrows a single exception; cancellation appears as
                        // OperationCanceledException, while any other failure propagates after the
                        // finally block has run.
                        await Task.WhenAll(migrationTasks);
                        _tilesetMigrationPrompt.HideMigrationInProgressMessage();
                    }
                    catch (OperationCanceledException)
                    {
                        return null;
                    }

                    // Runs only after every migration has finished, so each database is read in
                    // its migrated format.
                    existingMaps.ExistingEdsLayers = ReadTilesetDetails(backgroundDatabaseMigrations);  //This is not quick
                }
                finally
                {
                    // Each migration is disposed in its own try, so one failing disposal does not
                    // stop the others from being released.
                    backgroundDatabaseMigrations.ForEach(b =>
                    {
                        try
                        {
                            b.Dispose();
                        }
                        catch (Exception)
                        {
                            //Do nothing
                        }
                    });
                }
            }
            return existingMaps;
        }

        public class MineralogyDataMigrationResult
        {
            /// <summary>
            /// True only when migrating the single dataset raised OperationCanceledException; a
            /// completed migration leaves it false.
            /// </summary>
            public bool Cancelled { get; set; }
        }

        

        public async Task<MineralogyDataMigrationResult> ReadAndMigrationMapsMineralogyData(IMeasurementDataSource newDataSet)
        {
            using (_tilesetMigrationPrompt = new MultiTilesetMigrationPrompt())
            {
                try
                {
                    await MigrateMapsMineralogyDatasetToLatestVersionAsync(newDataSet);
                    _tilesetMigrationPrompt.HideMigrationInProgressMessage();
                }
                catch (OperationCanceledException)
                {
                    return new MineralogyDataMigrationResult { Cancelled = true };
                }
            }
            return new MineralogyDataMigrationResult();
        }

        //Read the sqlite details for each tileset
        //Find the name of the classified recipe which it has been classified with
        //Read the metadata
        private List<TileLayerInfo> ReadTilesetDetails(List<EdsLayerMigration> backgroundDatabaseMigrations)
        {
            var edsLayers = new List<TileLayerInfo>();
            // One database connection is opened per migration on parallel workers, so the returned
            // list is not in input order.
            Parallel.ForEach(backgroundDatabaseMigrations, completedMigration =>
            {
                using (var db = completedMigration.XrayDbContextFactory.Connect(DbConnectMode.ReadWrite))
                {
                    // A layer whose GUID has no lookup row, or whose lookup points at a missing
                    // tileset, is skipped, so the result can hold fewer entries than the input.
                    var tileSetLookup = db.TileSetIdLookup.FirstOrDefault(l => l.ExternalId == completedMigration.MapsTileLayer.Guid);
                    if (tileSetLookup == null)
                    {
                        return;
                    }
                    var tileSet = db.TileSets.Find(tileSetLookup.TileSet_Id);


                    if (tileSet != null)
                    {
                        var xrayFilePresent = CheckIfXraysAreAvailableForTileset(db);
                        var classificationDate = tileSet.ClassifiedDate;
                        // Image files are searched for in the folder that holds the database file.
                        var tilesetImage = GetTilesetImage(tileSet,
                            Path.GetDirectoryName(completedMigration.XrayDbContextFactory.DatabaseFilePath));
                        // A tileset counts as stitched only when it has at least one
                        // stitch-information entry; a null store counts as not stitched.
                        var isNotStitched = tileSet.StitchInformationStore == null ||
                                            !tileSet.StitchInformationStore.Any();
                        var recipeName = ReadClassifiedRecipeName(db, tileSet.ClassifiedRecipeId);

                        var info = new TileLayerInfo
                        {
                            MapsTileLayer = completedMigration.MapsTileLayer,
                            ClassificationDate = classificationDate,
                            IsStitched = !isNotStitched,
                            XraysAvailable = xrayFilePresent,
                            ThumbnailImageLarge = tilesetImage,
                            ThumbnailImage = tilesetImage?.GetThumbnailImage(100, 100, null, IntPtr.Zero),
                            Width = tileSet.TotalHorizontalMicrons,
                            Height = tileSet.TotalVerticalMicrons,
                            StartDate = tileSet.MeasurementStartTime,
                            RecipeName = recipeName
                        };
                        // List<T> is not thread-safe, so adds from the parallel workers are
                        // serialised on the list itself.
                        lock (edsLayers)
                        {
                            edsLayers.Add(info);
                        }
                    }
                }
            });
            return edsLayers;
        }

        /// <summary>
        /// A null recipe id or an empty GUID gives "Unclassified". A GUID with no matching recipe
        /// row, or a recipe with a null name, gives "Unknown". Otherwise the stored name is
        /// returned.
        /// </summary>
        private static string ReadClassifiedRecipeName(IXRayDbContext db, RecipeId classifiedRecipeId)
        {
            string classifiedRecipe;
            if (classifiedRecipeId == null)
            {
                classifiedRecipe = "Unclassified";
            }
            else
            {
                var guid = classifiedRecipeId.AsGuid;
                if (guid != Guid.Empty)
                {
                    var recipeEntity = db.RecipesList.Find(guid);
                    classifiedRecipe = recipeEntity?.Name ?? "Unknown";
                }
                else
                {
                    classifiedRecipe = "Unclassified";
                }
            }
            return classifiedRecipe;
        }

        

        /// <summary>
        /// The X-ray file named by the database connection counts as available only if it opens for
        /// reading and holds at least one spectrum; a file that fails to open gives false.
        /// </summary>
        private bool CheckIfXraysAreAvailableForTileset(IXRayDbContext db)
        {
            bool xrayFilePresent = false;
            using (var xrayIo = _xrayIoFactory())
            {
                var xrayDatafile = db.DbConnection.GetXrayFilenameForDbConnection();
                if (xrayIo.OpenForReading(xrayDatafile))
                {
                    xrayFilePresent = xrayIo.SpectraCount != 0;
                }
            }
            return xrayFilePresent;
        }
        
        /// <summary>
        /// Starts one low-priority migration per layer and returns the started tasks in the same
        /// order as the shared list. A layer whose GUID equals the external tileset GUID of a
        /// loaded MapsDataSource is not migrated; it only sets LoadingCurrentProject.
        /// </summary>
        private Task[] MigrateAllTilesetsToLatestVersionAsync(string mapsProjectFile, List<TileLayer> edsLayers,
            IMeasurementDataSource loadedDataSource, EdsLayerMigrationResult existingMaps,
            List<EdsLayerMigration> backgroundDatabaseMigrations)
        {
            foreach (var edsLayer in edsLayers)
            {
                if (loadedDataSource != null)
                {
                    var mapsDataSource = loadedDataSource as MapsDataSource;
                    if (mapsDataSource != null && edsLayer.Guid == mapsDataSource.ExternalTileSetGuid)
                    {
                        existingMaps.LoadingCurrentProject = true;
                        continue;
                    }
                }

                var dbContextFactoryAndNotConnected =
                    _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(
                        MapsDataSource.GetDataFolder(mapsProjectFile, edsLayer.Guid.ToString(), _dbContextFactoryFactory));



                var migration = new XrayDbMigrationUx(dbContextFactoryAndNotConnected);

                // The handler is subscribed before TryMigrate is called, so a migration that
                // starts at once still raises the confirmation prompt.
                dbContextFactoryAndNotConnected.MigrationIsAboutToHappen += DbContextFactory_MigrationIsAboutToHappen;

                backgroundDatabaseMigrations.Add(new EdsLayerMigration(
                            migration.TryMigrate(ThreadPriority.Lowest),
                            dbContextFactoryAndNotConnected,
                            edsLayer));
            }
            return backgroundDatabaseMigrations.Select(i => i.MigrationTask).ToArray();

        }

        /// <summary>
        /// Same path as a single tileset migration, but for one dataset's own data folder; a
        /// declined prompt surfaces to the caller as OperationCanceledException.
        /// </summary>
        private async Task MigrateMapsMineralogyDatasetToLatestVersionAsync(IMeasurementDataSource newDataSet)
        {
            var dbContextFactoryAndNotConnected =
                _dbContextFactoryFactory.CreateFactoryForEmptyMeasurementDb(newDataSet.DataFolder);

            var migration = new XrayDbMigrationUx(dbContextFactoryAndNotConnected);
            dbContextFactoryAndNotConnected.MigrationIsAboutToHappen += DbContextFactory_MigrationIsAboutToHappen;
            await
                migration.TryMigrate(ThreadPriority.Lowest);
        }


        /// <summary>
        /// A thumbnail stored in the tileset metadata is preferred. Otherwise the first BSE tile is
        /// loaded from disk, and an I/O, argument or out-of-memory error (Image.FromFile reports
        /// unsupported formats with the last of these) results in null.
        /// </summary>
        private static Image GetTilesetImage(TileSet tileset, string datapath)
        {
            if (tileset?.Metadata?.ThumbnailImage is Image thumbnail)
            {
                return thumbnail;
            }
            var bseImage = FindBseTileImage(datapath);

            if (bseImage == null) return null;
            try
            {
                var result = Image.FromFile(bseImage);
                return result;
            }
            catch (IOException)
            {
                // ignore
            }
            catch (ArgumentException)
            {
                // ignore
            }
            catch (OutOfMemoryException)
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Tries three folder layouts in order: a "BseImage-" subfolder, then a path read from
        /// BsePath.txt relative to the base folder, then the fixed Texture BSE path. It returns a
        /// path without checking that the tile file exists. Paths are joined part by part: GDI+ under Mono opens no
        /// path written with '\'.
        /// </summary>
        private static string FindBseTileImage(string baseFolder)
        {
            // Only the first matching directory from enumeration is used, and the match is a
            // substring test on the full directory path.
            var bseFolder = Directory
                .EnumerateDirectories(baseFolder)
                .Where(fn => fn.Contains("BseImage-"))
                .FirstOrDefault();

            if (bseFolder != null)
            {
                return Path.Combine(bseFolder, "0", "data", "l_0", "c_0", "tile_0.tif");
            }

            var bsePathTxt = Path.Combine(baseFolder, "BsePath.txt");
            if (File.Exists(bsePathTxt))
            {
                // The file's text is used as a folder under the base folder, and the fixed tile
                // path below it is appended.
                var bsePath = File.ReadAllText(bsePathTxt);
                return Path.Combine(baseFolder, bsePath, "data", "l_0", "c_0", "tile_0.tif");
            }

            // Used only when neither a BseImage- subfolder nor BsePath.txt exists; null is
            // returned if this folder is also absent.
            var oldMapsPath = Path.Combine(baseFolder, "data-results", "Texture BSE", "data", "l_0", "c_0");
            if (Directory.Exists(oldMapsPath))
            {
                return Path.Combine(oldMapsPath, @"tile_0.tif");
            }

            return null;
        }
        
        /// <summary>
        /// Migration events can arrive on background threads. Such calls wait their turn on the
        /// event, then re-run this handler synchronously on the UI thread through Invoke. The first
        /// event of a prompt shows the confirmation dialog. Later events reuse the stored answer
        /// and cancel their migration if the user did not answer Yes.
        /// </summary>
        private async void DbContextFactory_MigrationIsAboutToHappen(object sender, MigrationEventArgs e)
        {
            if (_baseWinformControl?.InvokeRequired ?? false)
            {
                _isMigrationBeingConfirmed.WaitOne();
                _baseWinformControl.Invoke((MethodInvoker) (() => DbContextFactory_MigrationIsAboutToHappen(sender, e)));
                _isMigrationBeingConfirmed.Set();
                return;
            }
            // Checked and set on the UI thread only, so however many tilesets need migrating, the
            // dialog appears at most once per prompt.
            if (!_tilesetMigrationPrompt.WasMigrationDialogVisible)
            {
                _tilesetMigrationPrompt.WasMigrationDialogVisible = true;
                var dialogResult = _messageDisplayer.ShowConfirmationDialog(
                    _colourTheme, _baseWinformControl, new InvokableControl(_baseWinformControl));


                _tilesetMigrationPrompt.IsMigrationConfirmed = dialogResult == DialogResult.Yes;
                
                if (_tilesetMigrationPrompt.IsMigrationConfirmed)
                {
                    // The busy message starts after the Yes answer; later events skip this block,
                    // so it is requested once.
                    await _tilesetMigrationPrompt.StartShowingMigrationMessage(_messageDisplayer);
                }
            }
            // Reached after the await only for the first event; later events set the flag
            // synchronously from the stored answer.
            e.CancelMigration = !_tilesetMigrationPrompt.IsMigrationConfirmed;
        }
        
        //Shows busy message for when and while tilesets are being migrated
        //Disposes it when no more migration has to be done
        internal sealed class MultiTilesetMigrationPrompt : IDisposable
        {
            public bool IsMigrationConfirmed { get; set; }
            public bool WasMigrationDialogVisible { get; set; }

            private readonly object _objLock = new object();

            /// <summary>
            /// Non-null while a busy message is showing; disposing it calls CloseBusyMessage.
            /// </summary>
            public IDisposable _busyMessageDisposable;

            /// <summary>
            /// Clearing the field makes repeated disposal harmless, so an explicit hide followed by
            /// the using block's dispose closes the message once.
            /// </summary>
            public void Dispose()
            {
                _busyMessageDisposable?.Dispose();
                _busyMessageDisposable = null;
            }

            /// <summary>
            /// The lock makes concurrent callers create one busy message; later calls return an
            /// already completed task.
            /// </summary>
            public Task StartShowingMigrationMessage(IMessageDisplayer messageDisplayer)
            {
                lock (_objLock)
                {
                    if (_busyMessageDisposable == null)
                    {
                        // The closing disposable is stored before the message is shown, so a
                        // Dispose that races with display still asks for the message to close.
                        _busyMessageDisposable = new GenericDisposable(() => messageDisplayer.CloseBusyMessage());
                        // ShowBusyMessage runs on a thread-pool task; the returned task completes
                        // when that call returns.
                        return Task.Run(() => messageDisplayer.ShowBusyMessage(
                            "Upgrading X-ray Data Format",
                            "Please wait...\r\n\r\n" +
                            "Currently updating your X-ray data to be compatible with the latest version.\r\n" +
                            "This may take a few minutes.",
                            false
                        ));
                    }
                }
                return Task.CompletedTask;
            }

            /// <summary>
            /// Hiding is the same as disposing, so the busy message is closed and the prompt can
            /// still be disposed again safely.
            /// </summary>
            internal void HideMigrationInProgressMessage()
            {
                Dispose();
            }
        }
    }
}
