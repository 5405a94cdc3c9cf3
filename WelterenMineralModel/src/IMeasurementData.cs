/*
 * Declares what one measurement offers: checks on its files and data, loading of its properties,
 * SEM and EDS calibration values, pixel position queries against an X-ray database context, BSE
 * pyramid building, and creation of an X-ray reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel
{
    /// <summary>
    /// The X-ray data of one measurement (tile set), read from its database and X-ray file.
    /// </summary>
    public interface IMeasurementData
    {
        /// <summary>
        /// The result is the return value, and the reason for a failure comes back through error.
        /// </summary>
        bool VerifyFilesExistAndHaveValidData(out string error);

        double GetBeamVoltageKeV();

        ISemConfiguration MeasurementSemConfiguration { get; }

        IEdsDetectorCalibration EdsPeakAlignmentAndDetectorResolutionCalibration { get; }

        IEdsSystemCalibration MeasurementCalibrationInfo { get; }

        /// <summary>
        /// Returns a bool; progress goes to progressDisplay, messages go to uiManager, and cancel
        /// is a ManualResetEvent rather than a token.
        /// </summary>
        bool InitialiseAndLoadMeasurementProperties(IProgressDisplay progressDisplay, ManualResetEvent cancel, IMessageDisplayer uiManager);

        MeasurementPropertiesNew MeasurementProperties { get; }

        /// <summary>
        /// roiRegionsToReclassify defaults to null; the signature matches the
        /// element-quantification variant below.
        /// </summary>
        IReadOnlyCollectionLong<IMeasuredPointBounds> GetPixelPositions(IXRayDbContext dbContext, IStitchInformation stitchInformation, ICollection<Rectangle> roiRegionsToReclassify = null);

        IReadOnlyCollectionLong<IMeasuredPointBounds> GetPixelPositionsForElementQuantification(IXRayDbContext dbContext, IStitchInformation stitchInformation, ICollection<Rectangle> roiRegionsToReclassify = null);

        /// <summary>
        /// Progress is reported as a double through renderBseProgress, and images are handed out as
        /// Bitmaps through renderBseImage.
        /// </summary>
        void BuildBseImagePyramid(Action<double> renderBseProgress, Action<Bitmap> renderBseImage, IResultImagesBuilder imageUpdater, ManualResetEvent cancel);

        IXRayReader GetXRayReaderFactory(IXRayDbContext dbContext);

        void CreateOrUpdateTileSetMetadata(IXRayDbContext resultsDbFactory, Guid tilesetGuid);
    }
}
