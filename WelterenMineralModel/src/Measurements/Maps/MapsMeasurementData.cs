/*
 * Exposes a Maps tile set's stored measurement to processing: it checks that the database, tile
 * set record, measured points and BSE pyramid exist, then reads beam voltage, SEM configuration,
 * calibrations and image geometry from the tile set row. Every property and method opens its own
 * database context through one factory created for the source's data folder, and looks the tile
 * set up by the source's current TileSetId. VerifyFilesExistAndHaveValidData should run first
 * because it triggers MapsDataSource.Initialize, which migrates the database and may change that
 * id. Pixel collections and X-ray readers are created anew on each call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Welteren.SpectrumProcessing;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;
using QemScan.SampleMeasurement;

namespace WelterenMineralModel.Measurements.Maps
{
    public class MapsMeasurementData : IMeasurementData
    {
        private readonly IMeasurementDataSource _dataSource;
        private readonly IXRayDbContextFactory _dbConnectionFactory;
        public MapsMeasurementData(IMeasurementDataSource measurementDataSource,
            IXRayDbContextFactoryFactory dbConnectionFactoryFactory)
        {
            _dataSource = measurementDataSource;
            // The factory is bound to the data folder fixed when the source was constructed.
            _dbConnectionFactory =
                dbConnectionFactoryFactory.CreateFactoryForMeasurementDb(_dataSource.DataFolder);
        }

        public bool VerifyFilesExistAndHaveValidData(out string error)
        {
            // Checked before Initialize, so a folder without a database file fails here and no
            // migration is attempted.
            if (!_dbConnectionFactory.DatabaseFileExists)
            {
                error = $"No xray data available for this maps project. '{_dbConnectionFactory.DatabaseFilePath}' does not exist";
                return false;
            }

            (_dataSource as MapsDataSource)?.Initialize(); // will update the _dataSource.Id value as needed if the migration has changed the tileset id.

            // Initialize has already run for Maps sources, so Find uses the possibly updated tile
            // set id. Checks stop at the first failure, leaving its message in error.
            using (var dbContext = _dbConnectionFactory.Connect())
            {
                var tileSet = dbContext.TileSets.Find(_dataSource.TileSetId);
                if (tileSet == null)
                {
                    error = $"No xray data available for this maps project. Database does not contain a record of tileset '{_dataSource.TileSetName}'\r\n(Id:'{_dataSource.TileSetId}')";
                    return false;
                }

                if (tileSet.IsUnStitched)
                {
                    error = "No stitching information available for this tile set, please use Maps to stitch it.";
                    return false;
                }

                // Only tests whether any measured point row exists in the database, not whether
                // one belongs to this tile set.
                if (dbContext.MeasuredPoints.FirstOrDefault() == null)
                {
                    error = $"No measured points available for this maps project. Database does not have any measured points for tileset '{_dataSource.TileSetName}')";
                    return false;
                }
            }

            // The BSE image is a pyramid directory built from the data folder and Id, so its
            // existence is tested with Directory.Exists.
            if (!Directory.Exists(BseImageFile()))
            {
                error = $"BSE image is not available for this maps project. '{BseImageFile()}' does not exist";
                return false;
            }

            error = null;
            return true;
        }

        private string BseImageFile()
        {
            return BsePyramid.PyramidDirectory(_dataSource.DataFolder, _dataSource.Id);
        }

        public double GetBeamVoltageKeV()
        {
            using (var dbContext = _dbConnectionFactory.Connect())
            {
                return dbContext.TileSets.Find(_dataSource.TileSetId).BeamVoltageKeV;
            }
        }

        public ISemConfiguration MeasurementSemConfiguration
        {
            get
            {
                using (var dbContext = _dbConnectionFactory.Connect())
                {
                    var tileSet = dbContext.TileSets.Find(_dataSource.TileSetId);
                    // Values come from the tile set row, not from the X-ray file header.
                    return new SystemConfiguration(tileSet.SemType, tileSet.XRayDetectorModel, tileSet.BeamVoltageKeV);
                }
            }
        }

        public IEdsDetectorCalibration EdsPeakAlignmentAndDetectorResolutionCalibration
        {
            get
            {
                using (var dbContext = _dbConnectionFactory.Connect())
                {
                    return EdsCalibrationPersistence.LoadCalibrationFromDatabase(dbContext, _dataSource.TileSetId);
                }
            }
        }

        public IEdsSystemCalibration MeasurementCalibrationInfo
        {
            get
            {
                using (var dbContext = _dbConnectionFactory.Connect())
                {
                    var tileSet = dbContext.TileSets.Find(_dataSource.TileSetId);
                    // A stored Mn FWHM is used with a second argument of 1.0; otherwise the code
                    // falls through to the X-ray file after the context is disposed.
                    if (tileSet.MnFWHMKeV.HasValue)
                    {
                        return new SystemCalibration(tileSet.MnFWHMKeV.Value, 1.0);
                    }
                }

                // ancient dataset, this information was in the xrayio header file
                using (var xrayReader = new XrayIO())
                {
                    // Uses the calibration held in the X-ray file; null is returned when the file
                    // cannot be opened for reading.
                    if (xrayReader.OpenForReading(_dataSource.XRayFile))
                    {
                        return xrayReader.EdsCalibration;
                    }
                }

                return null;
            }
        }

        public bool InitialiseAndLoadMeasurementProperties(IProgressDisplay progressDisplay, ManualResetEvent cancel, IMessageDisplayer uiManager)
        {
            return true; // not really anything to do here but return true as initialisation has succeeded.
        }

        /// <summary>
        /// A tile set lacking either total extent in microns counts as ancient, and its image size
        /// then comes from the stitch information.
        /// </summary>
        private static bool IsAncientDataset(TileSet tileSet)
        {
            return !tileSet.TotalHorizontalMicrons.HasValue || !tileSet.TotalVerticalMicrons.HasValue;
        }

        public MeasurementPropertiesNew MeasurementProperties
        {
            get
            {
                double numberOfColumns;
                double numberOfRows;
                using (var dbContext = _dbConnectionFactory.Connect())
                {
                    var tileSet = dbContext.TileSets.Find(_dataSource.TileSetId);
                    var micronsPerPixel = tileSet.BsePixelSpacingMicrons;

                    if (IsAncientDataset(tileSet))
                    {
                        var stitchInformation = dbContext.GetStitchInformation(tileSet);
                        var stitchedImageSize = stitchInformation.StitchedImageSize;
                        numberOfColumns = stitchedImageSize.Width;
                        numberOfRows = stitchedImageSize.Height;
                    }
                    else
                    {
                        // the total area is derived from the tile set's total extent in microns rather than from the frame count,
                        // as stitching overlaps mean the two can differ.
                        numberOfColumns = Math.Round(tileSet.TotalHorizontalMicrons.Value / micronsPerPixel);
                        // Example: 1000 microns across at 0.5 microns per pixel gives 2000
                        // columns; Math.Round uses banker's rounding, so 2000.5 becomes 2000
                        // before the cast to int.
                        numberOfRows = Math.Round(tileSet.TotalVerticalMicrons.Value / micronsPerPixel);
                    }

                    return new MeasurementPropertiesNew
                    {
                        MicronsPerPixel = micronsPerPixel,
                        ImageSizePixels = new Size((int)numberOfColumns, (int)numberOfRows)
                    };
                }
            }
        }

        public IReadOnlyCollectionLong<IMeasuredPointBounds> GetPixelPositions(IXRayDbContext dbContext, IStitchInformation stitchInformation, ICollection<Rectangle> roiRegionsToReclassify = null)
        {
            // Both pixel accessors build a PixelCollection over the same source and context,
            // differing only in the boolean argument, which is false here and true in the element
            // quantification variant.
            return new PixelCollection(_dataSource, dbContext, stitchInformation, false, roiRegionsToReclassify);
        }

        public virtual IReadOnlyCollectionLong<IMeasuredPointBounds> GetPixelPositionsForElementQuantification(IXRayDbContext dbContext, IStitchInformation stitchInformation, ICollection<Rectangle> roiRegionsToReclassify = null)
        {
            return new PixelCollection(_dataSource, dbContext, stitchInformation, true, roiRegionsToReclassify);
        }

        public void BuildBseImagePyramid(Action<double> renderBseProgress, Action<Bitmap> renderBseImage, IResultImagesBuilder imageUpdater, ManualResetEvent cancel)
        {
            // Copies pyramid files already present in the data folder for this Id, reporting
            // progress through renderBseProgress, instead of rendering an image.
            imageUpdater.CopyExistingFiles(_dataSource.DataFolder, _dataSource.Id, renderBseProgress);
        }

        public virtual IXRayReader GetXRayReaderFactory(IXRayDbContext dbContext)
        {
            // Each call opens a new reader on the source's X-ray file; its constructor throws
            // InvalidOperationException if the file cannot be opened, and the caller owns
            // disposal.
            return new MapsXRayReader(_dataSource.XRayFile, () => new XrayIO());
        }

        public void CreateOrUpdateTileSetMetadata(IXRayDbContext resultsDbFactory, Guid tilesetGuid)
        {
        }
    }
}
