using System;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using System.Data.Common;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// A classification step run over the pixels of an analysis; settings and progress are exposed
    /// per pass.
    /// </summary>
    public interface IClassificationPass
    {
        /// <summary>
        /// The settings to classify with. Individual passes may modify these before or after each classification.
        /// </summary>
        WelterenMineralSettings WelterenMineralSettings { get; }
        /// <summary>
        /// Controls analysis progress and whether to throw an <see cref="OperationCanceledException"/> when the analysis is cancelled.
        /// </summary>
        IProgressState ProgressState { get; }

        /// <summary>
        /// Lets a pass decline to run for the given analyser.
        /// </summary>
        bool ShouldRun(IWelterenMineralAnalyser analyser);
        /// <summary>
        /// Returns true if the pass uses element quantification results (e.g. void classifier); otherwise, false.
        /// </summary>
        bool UsesElementQuantification { get; }
        /// <summary>
        /// Handles one pixel, reading its x-ray data through the given reader.
        /// </summary>
        void ClassifyPixel(IWelterenMineralAnalyser welterenMineralAnalyser, IXRayPosition pixel, IXRayReader xrayReader);
        void ClassificationFinished(IWelterenMineralAnalyser analyser);

        /// <summary>
        /// Overload that also receives a database context, for end-of-classification work that
        /// needs the database.
        /// </summary>
        void ClassificationFinished(IXRayDbContext context, IWelterenMineralAnalyser analyser);
        /// <summary>
        /// Suggested number of xrays per batch. 0 to accept the default.
        /// </summary>
        int XraysPerBatchHint { get; }
        /// <summary>
        /// If true and the element quantification model has been changed, then the grain based x-ray quantification will have been performed using a different value than the current.
        /// </summary>
        bool HasEdsCalibrationChanged { get; }

        /// <summary>
        /// The MN-specific calibration values.
        /// </summary>
        IEdsDetectorCalibration EdsDetectorCalibrationModel { get; }
        /// <summary>
        /// The FWHM value of the Manganese peak
        /// </summary>
        VoltageKv MnFwhm { get; }
    }
}
