/*
 * Walks a directory tree for three kinds of measurement project files and turns each file it finds
 * into zero or more ProjectInfo records. FindAllValidProjects lists matching files lazily and
 * stops at cancellation. GetProjectInfo moves the per-file work onto the default scheduler, picks
 * the project type from the file ending and hands the file to the matching creator method. Each
 * creator asks the metadata accessor for the project's details, applies the FindClassifiedOnly
 * rule and, for Maps files and mineralogy data files, the optional SEM-configuration filter.
 * Problem datasets are counted in the public counters as a side effect, so those counters only
 * reflect files whose results have been enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Welteren.Data.Import.Qemscan;
using Welteren.Report.Query.Common.ReportingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using static Rendario.Applications.WelterenMineral.Utils.FileHelpers;
using WelterenMineralModel.Measurements.Maps;

namespace WelterenMineralModel.Reporting
{
    public class ProjectFinder : IProjectFinder
    {
        /// <summary>
        /// The root of the search; it is also the base that every result's relative path is
        /// measured from.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Checked only between files in FindAllValidProjects, so work already started on a file is
        /// not interrupted.
        /// </summary>
        private readonly CancellationToken _token;
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly IMeasurementMetadataAccessor _measurementMetadataAccessor;
        private readonly Func<IXrayIO> _xrayIOFactory;
        /// <summary>
        /// Optional; when it is null, every SEM configuration is accepted.
        /// </summary>
        private readonly ISemConfigurationService _semConfigurationService;
        private readonly IFileSystem _fileSystem;
        private readonly IMapsMineralogyDataFileHandler _mapsMineralogyDataFileHandler;

        /// <param name="directory">Area to recursively search for projects.</param>
        /// <param name="token">A token to allow cancellation of finding projects.</param>
        public ProjectFinder(string directory,
            CancellationToken token, bool classifiedOnly,
            IMeasurementMetadataAccessor measurementMetadataAccessor,
            IXRayDbContextFactoryFactory dbContextFactoryFactory,
            Func<IXrayIO> xrayIOFactory,
            IFileSystem fileSystem,
            IMapsMineralogyDataFileHandler mapsMineralogyDataFileHandler,
            ISemConfigurationService semConfigurationService = null)
        {
            _directory = directory;
            _token = token;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            FindClassifiedOnly = classifiedOnly;
            _measurementMetadataAccessor = measurementMetadataAccessor;
            _xrayIOFactory = xrayIOFactory;
            _semConfigurationService = semConfigurationService;
            _fileSystem = fileSystem;
            _mapsMineralogyDataFileHandler = mapsMineralogyDataFileHandler;
        }

        /// <summary>
        /// When true, only projects that have a classified recipe and a ModalMinRecordCount above
        /// zero are produced; when false, classified and unclassified projects are both produced.
        /// </summary>
        public bool FindClassifiedOnly { get; set; }

        /// <summary>
        /// This counter and the three below are only incremented, and nothing here resets them, so
        /// they add up across repeated enumerations on the same instance.
        /// </summary>
        public int MissingSvgDatasetsFound { get; private set; }

        public int CorruptDatasetsFound { get; private set; }

        public int OldIncompatibleDatasetsFound { get; private set; }

        public int FutureDatasetsFound { get; private set; }

        /// <summary>
        /// These values serve twice: as file search patterns, and through their extensions as the
        /// key for mapping a found path back to its project type.
        /// </summary>
        private static readonly IReadOnlyDictionary<ProjectSEarchType, string> SearchPatterns =
            new Dictionary<ProjectSEarchType, string>()
            {
                {ProjectSEarchType.Maps3xx, "MapsProject.xml"},
                {ProjectSEarchType.Nanomin3xx, "*" + MapsMineralogyData.FileExtension},
                {ProjectSEarchType.Qemscan, "*.nxd"},
            };

        private enum ProjectSEarchType
        {
            Maps3xx,
            Nanomin3xx,
            Qemscan,
        }

        /// <summary>
        /// Compares only the extension of each pattern, so the "MapsProject.xml" entry matches any
        /// path ending in ".xml". The first entry whose extension matches decides the type, e.g.
        /// "D:\Data\Run1\MapsProject.xml" gives Maps3xx.
        /// </summary>
        private static ProjectSEarchType DetermineProjectTypeFromPath(string path)
        {
            foreach (var pattern in SearchPatterns)
            {
                var extension = Path.GetExtension(pattern.Value);
                if (path.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
                {
                    return pattern.Key;
                }
            }
            // Thrown for a path whose ending matches none of the pattern extensions.
            throw new ArgumentException("Could not find option " + path, nameof(path));
        }

        public IObservable<ProjectInfo> GetProjectInfo(bool reportingInfo)
        {
            // Steps after ObserveOn, including database opening and migration, run on
            // Scheduler.Default rather than on the subscriber's thread. SelectMany flattens the
            // zero or more results each file produces, and Where removes the nulls that the
            // creators emit for skipped datasets. An exception thrown by a creator ends the
            // sequence through OnError.
            var observable = FindAllValidProjects()
                .ObserveOn(Scheduler.Default)
                .Select(path => new {path, Type = DetermineProjectTypeFromPath(path)})
                .SelectMany(o => CreateMapsMineralogyProjectInfo(o.path, o.Type, reportingInfo))
                .Where(p => p != null);
            return observable;
        }

        /// <summary>
        /// A Maps project file can yield one result per EDS layer, while a mineralogy data file and
        /// a Qemscan file each yield a single item, which may be null.
        /// </summary>
        private IEnumerable<ProjectInfo> CreateMapsMineralogyProjectInfo(string path, ProjectSEarchType type,
            bool reportingInfo)
        {
            switch (type)
            {
                case ProjectSEarchType.Maps3xx:
                    return CreateTilesetInfo(reportingInfo, path, _directory);
                case ProjectSEarchType.Nanomin3xx:
                    return CreateMapsMineralogyProjectInfo(reportingInfo, path, _directory);
                case ProjectSEarchType.Qemscan:
                    return new[] {CreateQemscanProject(reportingInfo, path, _directory)};
            }

            // Reached only if a project type is added to the enum without a case here.
            throw new Exception("Undefined project type");
        }

        /// <summary>
        /// A null return means the file is skipped. Only the metadata results for unsupported, old,
        /// corrupt and missing-SVG data update the counters.
        /// </summary>
        private ProjectInfo CreateQemscanProject(bool reportingInfo, string path, string searchDirectory)
        {
            Dictionary<SecondaryListId, string> secondaryLists = null;
            QemScanDataSource tilesetDataSource;
            try
            {
                // The asynchronous create-and-migrate call is waited on synchronously, which
                // blocks a scheduler thread. Its failures therefore arrive wrapped in
                // AggregateException, which is why the filters below search the inner exceptions.
                var task = QemScanDataSource.CreateAndMigrate(path, _fileSystem, _dbContextFactoryFactory,
                    new ConsoleMessageDisplayer());
                task.Wait();
                tilesetDataSource = task.Result;
            }
            catch (Exception exception) when (exception.IsExceptionOrAnyInnerExceptionOfType<
                InvalidDatasetException>())
            {
                // Invalid datasets are dropped without incrementing any counter.
                return null;
            }
            catch (Exception exception) when (exception.IsExceptionOrAnyInnerExceptionOfType<OutOfDiskSpaceException>())
            {
                // A migration that runs out of disk space also drops the file silently. Any other
                // exception propagates out of the pipeline.
                return null;
            }

            // The ".nxd" extension is removed before the path is made relative. For example, root
            // "D:\Data" and file "D:\Data\A\run.nxd" give "A\run".
            var relativePath = MakeRelativePath(searchDirectory, Path.ChangeExtension(path, null));
            var missingSvgDatasetsFound = false;

            var projectSearchResult = _measurementMetadataAccessor.GetProjectInfo(tilesetDataSource.DataFolder,
                tilesetDataSource.MeasurementGuid, reportingInfo, out var searchItem, out secondaryLists);
            // A dataset from a newer format is counted and skipped.
            if (projectSearchResult == ProjectSearchResult.ProjectNotSupported)
            {
                FutureDatasetsFound += 1;
                return null;
            }

            // For Qemscan files, old or corrupt results are only counted. Processing goes on, and
            // the ProjectInfo built below receives false for both error flags.
            if (projectSearchResult == ProjectSearchResult.ProjectContainsOldVersionDataIncompatibleWithCurrentVersion)
            {
                OldIncompatibleDatasetsFound += 1;
            }
            else if (projectSearchResult == ProjectSearchResult.ProjectContainsCorruptData)
            {
                CorruptDatasetsFound += 1;
            }
            else if (projectSearchResult == ProjectSearchResult.ProjectIsMissingSvgData)
            {
                MissingSvgDatasetsFound++;
                missingSvgDatasetsFound = true;
            }

            // When the metadata holds no tileset details, a minimal search item is built from the
            // SEM configuration stored in the X-ray file. Its recipe and descriptive fields stay
            // unset, so it can only take the unclassified branch below.
            if ((searchItem == null) && (projectSearchResult == ProjectSearchResult.NoTilesetDetails))
            {
                // create default tileset details based on the config file
                using (var xrayIo = _xrayIOFactory())
                {
                    xrayIo.OpenForReading(tilesetDataSource.XRayFile);
                    var systemConfiguration = QemscanDataHelper.GetSemConfigurationInfoFromIsdx(xrayIo);
                    searchItem = new ProjectSearchItem
                    {
                        TilesetId = tilesetDataSource.MeasurementGuid,
                        SemType = systemConfiguration.SemType,
                        BeamVoltage = systemConfiguration.BeamVoltageKV,
                        XrayDetectorModel = systemConfiguration.XrayDetector
                    };
                }
            }

            // Any other status that came back without a search item skips the file.
            if (searchItem == null) return null;

            ProjectInfo resultProjectInfo;

            // A classified project is returned unless FindClassifiedOnly is set and it has no
            // modal-mineral records. In that case control falls through to the null return at the
            // end.
            if (searchItem.ClassifiedRecipeId != null)
            {
                if (!FindClassifiedOnly || (searchItem.ModalMinRecordCount > 0))
                {
                    resultProjectInfo = new ProjectInfo(path, searchItem.ThumbnailImageData,
                        searchItem.TilesetId,
                        relativePath, searchItem.Survey, searchItem.Sample, searchItem.SizeFraction,
                        searchItem.Replicate, searchItem.Description,
                        searchItem.ClassifiedRecipeId, searchItem.RecipeName, searchItem.MeasurementDate,
                        searchItem.LastModified, tilesetDataSource,
                        new SystemConfiguration(searchItem.SemType, searchItem.XrayDetectorModel,
                            searchItem.BeamVoltage),
                        false, false, secondaryLists,
                        searchItem.MeasurementMode, searchItem.IncludeEdgeParticles, missingSvgDatasetsFound)
                    {
                        SampleType = searchItem.SampleType
                    };
                    return resultProjectInfo;
                }
            }
            else if (!FindClassifiedOnly)
            {
                // An unclassified project is returned only when FindClassifiedOnly is off, and it
                // carries null for both recipe id and recipe name.
                resultProjectInfo = new ProjectInfo(path, searchItem.ThumbnailImageData, searchItem.TilesetId,
                    relativePath,
                    searchItem.Survey, searchItem.Sample, searchItem.SizeFraction, searchItem.Replicate,
                    searchItem.Description, null, null, searchItem.MeasurementDate, searchItem.LastModified, tilesetDataSource,
                    new SystemConfiguration(searchItem.SemType, searchItem.XrayDetectorModel,
                        searchItem.BeamVoltage), false, false, secondaryLists,
                    searchItem.MeasurementMode, searchItem.IncludeEdgeParticles, missingSvgDatasetsFound)
                {
                    SampleType = searchItem.SampleType
                };
                return resultProjectInfo;
            }

            return null;
        }

        /// <summary>
        /// Converts toPath into a path relative to the folder fromPath by going through file URIs.
        /// </summary>
        public static string MakeRelativePath(string fromPath, string toPath)
        {
            // Forces exactly one trailing backslash so the Uri treats fromPath as a folder.
            // Without it, "D:\Data" to "D:\Data\A" would resolve against "D:\" and give "Data/A"
            // instead of "A".
            fromPath = fromPath.TrimEnd('/', '\\') + @"\";
            if (string.IsNullOrEmpty(fromPath)) throw new ArgumentNullException("fromPath");
            if (string.IsNullOrEmpty(toPath)) throw new ArgumentNullException("toPath");

            Uri fromUri = new Uri(fromPath);
            Uri toUri = new Uri(toPath);

            // Paths with different URI schemes cannot be related, so toPath is returned as given.
            if (fromUri.Scheme != toUri.Scheme) return toPath; // path can't be made relative.


            // MakeRelativeUri percent-encodes characters such as spaces, so the result is
            // unescaped back to a plain path.
            string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());

            // URI paths use '/', so file paths are converted to the platform's directory
            // separator.
            if (toUri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
            {
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }

            return relativePath;
        }

        /// <summary>
        /// Runs lazily as an iterator, one layer per step, when SelectMany enumerates it. Each EDS
        /// layer in the Maps project is looked up on its own and yields at most one result.
        /// </summary>
        private IEnumerable<ProjectInfo> CreateTilesetInfo(bool reportingInfo, string mapsProjectFile,
            string searchDirectory)
        {
            var info = MapsProjectInfo.Create(mapsProjectFile);

            var edsLayers = info.GetEdsLayers().ToList();
            foreach (var layer in edsLayers)
            {
                Dictionary<SecondaryListId, string> secondaryLists;
                var dataFolder = MapsDataSource.GetDataFolder(mapsProjectFile, layer.Guid.ToString(),
                    _dbContextFactoryFactory);
                var projectCorruptDatabaseError = false;
                var projectOldIncompatibleDbError = false;
                var missingSvgDatasetsFound = false;

                // The layer's GUID selects its tileset inside the layer-specific data folder.
                var projectSearchResult = _measurementMetadataAccessor.GetProjectInfo(dataFolder, layer.Guid,
                    reportingInfo, out var tileSearchResult, out secondaryLists);
                // An unsupported, newer-format layer is counted and skipped, but the remaining
                // layers are still processed.
                if (projectSearchResult == ProjectSearchResult.ProjectNotSupported)
                {
                    FutureDatasetsFound += 1;
                    continue;
                }

                // Corrupt data is not fatal. The layer is still produced, with its corrupt flag
                // set on the ProjectInfo.
                if (projectSearchResult == ProjectSearchResult.ProjectContainsCorruptData)
                {
                    projectCorruptDatabaseError = true; // set non fatal error flag
                    CorruptDatasetsFound += 1;
                }
                else if (projectSearchResult == ProjectSearchResult.ProjectContainsOldVersionDataIncompatibleWithCurrentVersion)
                {
                    // An old, incompatible layer is counted and then skipped.
                    projectOldIncompatibleDbError = true; // set non fatal error flag
                    OldIncompatibleDatasetsFound += 1;
                    continue;
                }
                else if(projectSearchResult == ProjectSearchResult.ProjectIsMissingSvgData)
                {
                    // Missing SVG data is counted, and the layer is still produced with that flag
                    // set.
                    MissingSvgDatasetsFound += 1;
                    missingSvgDatasetsFound = true;
                }

                // A layer without search details is skipped without incrementing any counter.
                if (tileSearchResult != null)
                {
                    // The relative path is measured to the folder that holds MapsProject.xml, so
                    // all layers of one project share it.
                    var relativePath = MakeRelativePath(searchDirectory, Directory.GetParent(mapsProjectFile).FullName);
                    var mapsDataSource = new MapsDataSource(mapsProjectFile, tileSearchResult.TilesetId,
                        info.DisplayName,
                        layer.FriendlyName, _dbContextFactoryFactory);
                    var thisSemConfiguration = new SystemConfiguration(tileSearchResult.SemType,
                        tileSearchResult.XrayDetectorModel, tileSearchResult.BeamVoltage);
                    // With no configuration service every layer passes. Otherwise the layer's SEM
                    // type, detector and beam voltage must be identical to one supported
                    // configuration. Layers that fail this check are dropped without being
                    // counted.
                    if (_semConfigurationService == null || _semConfigurationService.SupportedConfigurations().Any(c => c.IsIdenticalTo(thisSemConfiguration)))
                    {
                        if (tileSearchResult.ClassifiedRecipeId != null)
                        {
                            // Same rule as for Qemscan: classified layers need modal-mineral
                            // records only when FindClassifiedOnly is set.
                            if (!FindClassifiedOnly || (tileSearchResult.ModalMinRecordCount > 0))
                            {
                                yield return new ProjectInfo(mapsProjectFile, tileSearchResult.ThumbnailImageData,
                                    layer.Guid,
                                    relativePath, layer.FriendlyName, tileSearchResult.Survey,
                                    tileSearchResult.Sample, tileSearchResult.SizeFraction,
                                    tileSearchResult.Replicate, tileSearchResult.Description,
                                    tileSearchResult.ClassifiedRecipeId, tileSearchResult.RecipeName,
                                    tileSearchResult.MeasurementDate,
                                    tileSearchResult.LastModified,
                                    mapsDataSource,
                                    thisSemConfiguration,
                                    projectCorruptDatabaseError, projectOldIncompatibleDbError,
                                    secondaryLists,
                                    tileSearchResult.MeasurementMode,
                                    tileSearchResult.IncludeEdgeParticles,
                                    missingSvgDatasetsFound);
                            }
                        }
                        else if (!FindClassifiedOnly)
                        {
                            // Unclassified layers pass null for recipe id, recipe name and
                            // last-modified date.
                            yield return new ProjectInfo(mapsProjectFile, tileSearchResult.ThumbnailImageData,
                                layer.Guid, relativePath, layer.FriendlyName,
                                tileSearchResult.Survey, tileSearchResult.Sample, tileSearchResult.SizeFraction,
                                tileSearchResult.Replicate, tileSearchResult.Description, null, null,
                                tileSearchResult.MeasurementDate, null, mapsDataSource,
                                thisSemConfiguration,
                                projectCorruptDatabaseError, projectOldIncompatibleDbError,
                                secondaryLists,
                                tileSearchResult.MeasurementMode, tileSearchResult.IncludeEdgeParticles,
                                missingSvgDatasetsFound);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a cold observable, so file enumeration starts anew on each subscription.
        /// </summary>
        public IObservable<string> FindAllValidProjects()
        {
            var filenames = _directory.EnumerateFilesWithSearchingSubFoldersWhenFound(SearchPatterns.Values);
            // The token is checked before each file is taken. On cancellation the sequence simply
            // ends and completes, rather than signalling an error.
            var filenamesWhileUntouched = filenames.TakeWhile(filename => !_token.IsCancellationRequested);
            return filenamesWhileUntouched.ToObservable();
        }

        /// <summary>
        /// An iterator that yields exactly one item, either a ProjectInfo or null, for one
        /// mineralogy data file. The null items are removed by the Where in GetProjectInfo.
        /// </summary>
        private IEnumerable<ProjectInfo> CreateMapsMineralogyProjectInfo(bool reportingInfo,
            string mapsMineralogyDataFile, string searchDirectory)
        {
            var info = _mapsMineralogyDataFileHandler.Read(mapsMineralogyDataFile);
            // The acquisition data folder named in the file is resolved relative to the folder
            // that contains the file.
            var dataFolder = Path.Combine(Path.GetDirectoryName(mapsMineralogyDataFile), info.AcquisitionDataFolder);
            var projectCorruptDatabaseError = false;
            var projectOldIncompatibleDbError = false;
            var missingSvgDatasetsFound = false;
            
            var projectSearchResult = _measurementMetadataAccessor.GetProjectInfo(dataFolder,
                info.TileSetId,
                reportingInfo,
                out var mineralogySearchResult,
                out var secondaryLists);

            // A newer-format dataset is counted and produces a null item.
            if (projectSearchResult == ProjectSearchResult.ProjectNotSupported)
            {
                FutureDatasetsFound += 1;
                yield return null;
                yield break;
            }

            // Corrupt data and missing SVG data are both non-fatal: they set their flag and the
            // project is still produced.
            if (projectSearchResult == ProjectSearchResult.ProjectContainsCorruptData)
            {
                projectCorruptDatabaseError = true; // set non fatal error flag
                CorruptDatasetsFound += 1;
            }
            else if (projectSearchResult == ProjectSearchResult.ProjectIsMissingSvgData)
            {
                missingSvgDatasetsFound = true; // set non fatal error flag
                MissingSvgDatasetsFound += 1;
            }
            else if (projectSearchResult == ProjectSearchResult.ProjectContainsOldVersionDataIncompatibleWithCurrentVersion)
            {
                // An old, incompatible dataset is counted and produces a null item.
                projectOldIncompatibleDbError = true; // set non fatal error flag
                OldIncompatibleDatasetsFound += 1;
                yield return null;
                yield break;
            }

            // No search details means no project, and nothing is counted.
            if (mineralogySearchResult == null)
            {
                yield return null;
                yield break;
            }

            // Measured to the folder that contains the data file, e.g. root "D:\Data" and file
            // "D:\Data\S1\x" give "S1".
            var relativePath = MakeRelativePath(searchDirectory, Directory.GetParent(mapsMineralogyDataFile).FullName);
            var welterenMineralDataSource = new MapsMineralogyDataSource(mapsMineralogyDataFile, info);
                    
            var thisSemConfiguration = new SystemConfiguration(mineralogySearchResult.SemType,
                mineralogySearchResult.XrayDetectorModel,
                mineralogySearchResult.BeamVoltage);
            // This is the inverse form of the Maps layer check: the project is rejected only when
            // a service exists and none of its configurations is identical to this one.
            if (_semConfigurationService != null && !_semConfigurationService.SupportedConfigurations().Any(c => c.IsIdenticalTo(thisSemConfiguration)))
            {
                yield return null;
                yield break;
            }

            // A classified project needs modal-mineral records only when FindClassifiedOnly is
            // set. An unclassified one is produced only when the flag is off.
            if (mineralogySearchResult.ClassifiedRecipeId != null)
            {
                if (!FindClassifiedOnly || (mineralogySearchResult.ModalMinRecordCount > 0))
                {
                    yield return new ProjectInfo(mapsMineralogyDataFile,
                        mineralogySearchResult.ThumbnailImageData,
                        info.TileSetId,
                        relativePath, info.TileSetName, mineralogySearchResult.Survey,
                        mineralogySearchResult.Sample,
                        mineralogySearchResult.SizeFraction,
                        mineralogySearchResult.Replicate, mineralogySearchResult.Description,
                        mineralogySearchResult.ClassifiedRecipeId,
                        mineralogySearchResult.RecipeName,
                        mineralogySearchResult.MeasurementDate,
                        mineralogySearchResult.LastModified,
                        welterenMineralDataSource,
                        thisSemConfiguration,
                        projectCorruptDatabaseError,
                        projectOldIncompatibleDbError, secondaryLists,
                        mineralogySearchResult.MeasurementMode,
                        mineralogySearchResult.IncludeEdgeParticles,
                        missingSvgDatasetsFound);
                }
            }
            else if (!FindClassifiedOnly)
            {
                // As with Maps layers, unclassified results pass null for recipe id, recipe name
                // and last-modified date.
                yield return new ProjectInfo(mapsMineralogyDataFile, mineralogySearchResult.ThumbnailImageData,
                    info.TileSetId, relativePath, info.TileSetName, mineralogySearchResult.Survey,
                    mineralogySearchResult.Sample, mineralogySearchResult.SizeFraction,
                    mineralogySearchResult.Replicate, mineralogySearchResult.Description, null, null,
                    mineralogySearchResult.MeasurementDate, null, welterenMineralDataSource, thisSemConfiguration,
                    projectCorruptDatabaseError, projectOldIncompatibleDbError, secondaryLists,
                    mineralogySearchResult.MeasurementMode, mineralogySearchResult.IncludeEdgeParticles,
                    missingSvgDatasetsFound);
            }
        }
    }
}
