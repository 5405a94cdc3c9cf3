/*
 * Reports whether a measurement's processed folder holds complete results, builds the processed
 * results over that folder, and deletes its contents. The folder path is read from the data source
 * on every use and the file utilities are rebuilt each time, so each answer reflects the folder as
 * it is at that moment. Create reads the BSE pyramid's size, then hands a composition pyramid set
 * and an X-ray data factory to the results object, which loads and opens them later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac.Features.OwnedInstances;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils;
using WelterenAppLib.Classification;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Classification.Maps;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.RawAccess;
using WelterenMineralModel.Measurements;

namespace WelterenAppLib
{
    /// <summary>
    /// The processed results of one measurement, kept as result pyramids in its processed folder
    /// (the data source's pyramid folder): the state of that folder, the results read back from
    /// it, and its deletion.
    /// </summary>
    public class ProcessedResultsFactory : IProcessedResultsFactory
    {
        /// <summary>
        /// Supplies the pyramid folder, the X-ray file, the measurement database folder and the
        /// tile set id.
        /// </summary>
        private readonly IMeasurementDataSource _measurementDataSource;
        private readonly IFileSystem _fileSystem;
        private readonly IRawPyramidAccessFactory _rawPyramidAccessFactory;
        private readonly IPyramidInfoLoader _pyramidInfoLoader;
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;
        private readonly Func<IXrayIO> _xrayIOFactory;

        public ProcessedResultsFactory(IMeasurementDataSource measurementDataSource, IFileSystem fileSystem,
            IRawPyramidAccessFactory rawPyramidAccessFactory, IPyramidInfoLoader pyramidInfoLoader,
            IXRayDbContextFactoryFactory dbContextFactoryFactory, Func<IXrayIO> xrayIOFactory)
        {
            _measurementDataSource = measurementDataSource;
            _fileSystem = fileSystem;
            _rawPyramidAccessFactory = rawPyramidAccessFactory;
            _pyramidInfoLoader = pyramidInfoLoader;
            _dbContextFactoryFactory = dbContextFactoryFactory;
            _xrayIOFactory = xrayIOFactory;
        }

        public string DataFolder => _measurementDataSource.PyramidFolder();

        /// <summary>
        /// A new instance is built on each access, so no state is held between calls.
        /// </summary>
        private ProcessedResultsPyramidFileUtils FileUtils => new ProcessedResultsPyramidFileUtils(DataFolder, new PyramidDataPaths(DataFolder));

        /// <summary>
        /// An empty or absent folder was never classified; one without its completion marker or
        /// a required texture layer was left incomplete.
        /// </summary>
        public ProcessedResultsCreation CanCreate
        {
            get
            {
                // Any state the file utilities report other than Unprocessed or Complete maps to
                // Incomplete.
                switch (FileUtils.RequiredFilesExist())
                {
                    case ProcessedResultsCreation.Unprocessed:
                        return ProcessedResultsCreation.NeverClassified;
                    case ProcessedResultsCreation.Complete:
                        return ProcessedResultsCreation.Complete;
                    default:
                        return ProcessedResultsCreation.Incomplete;
                }
            }
        }

        public IProcessedResults Create(IMineralDatabase mineralDatabase, IElementDatabase elementDatabase,
            Tuple<RecipeId, string> classifiedRecipe, IBseReporting porosityReporting)
        {
            var pyramidDataPaths = new PyramidDataPaths(DataFolder);
            // The BSE pyramid must exist, because its overall size is taken as the measurement's
            // size.
            var measurementSize = _pyramidInfoLoader.LoadFromPath(pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse)).OverallSize;
            // Every compositional range in the mineral database is passed, but only those with a
            // pyramid folder are loaded when LoadData runs.
            var pyramids = new ProcessedResultsCompositionPyramids(pyramidDataPaths, measurementSize,
                mineralDatabase.CompositionalRangesById.Keys.ToList(), _rawPyramidAccessFactory, _pyramidInfoLoader);
            // The X-ray data is passed as a method rather than opened here, so each call opens a
            // new reader and database context on demand.
            return new ProcessedResultsFromPyramids(_measurementDataSource, mineralDatabase, elementDatabase, CreateXRayData,
                DataFolder, pyramids, classifiedRecipe, porosityReporting);
        }

        /// <summary>
        /// The measurement's X-ray data, over its database and its X-ray file (released with it).
        /// </summary>
        private Owned<ISpatialXRayData> CreateXRayData()
        {
            var xrayIO = _xrayIOFactory();
            // The file is opened for reading before the spatial data wraps the reader.
            xrayIO.OpenForReading(_measurementDataSource.XRayFile);
            var xrayData = new SpatialXRayData(_dbContextFactoryFactory.CreateFactoryForMeasurementDb(_measurementDataSource.DataFolder),
                xrayIO, _measurementDataSource.TileSetId);
            // Disposing the Owned wrapper disposes the spatial data.
            return new Owned<ISpatialXRayData>(xrayData, new GenericDisposable(xrayData.Dispose));
        }

        /// <summary>
        /// Keeping the unchanging files leaves the porosity, BSE and element pyramids in place.
        /// </summary>
        public void DeleteResults(bool keepUnchangingFiles = true)
        {
            if (!_fileSystem.DirectoryExists(DataFolder))
            {
                return;
            }

            // Without keeping, the whole folder is deleted recursively and nothing is left to
            // enumerate.
            if (!keepUnchangingFiles)
            {
                _fileSystem.DeleteDirectory(DataFolder, true);
                return;
            }

            // Both sides go through Path.GetFullPath, so a folder is kept when its full path
            // matches a kept one, however either path was written.
            var unchanging = new HashSet<string>(FileUtils.UnchangingFolders().Select(Path.GetFullPath));
            // Every other subfolder is deleted recursively.
            foreach (var folder in Directory.EnumerateDirectories(DataFolder).Where(f => !unchanging.Contains(Path.GetFullPath(f))))
            {
                _fileSystem.DeleteDirectory(folder, true);
            }

            // Every file directly in the folder is deleted; only the listed folders are kept.
            foreach (var file in Directory.EnumerateFiles(DataFolder))
            {
                _fileSystem.DeleteFile(file);
            }
        }
    }
}
