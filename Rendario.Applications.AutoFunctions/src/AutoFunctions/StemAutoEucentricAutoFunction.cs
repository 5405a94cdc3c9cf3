/*
 * Runs the STEM eucentric-height search as an auto function. The constructor creates one image
 * acquisition task, asks TaskFactory for a height task built around it and hooks up the base class
 * feedback events. Start fills the height task's limits from the StemAutoEucentricHeightSettings
 * group. Values set through the setter-only properties override the stored tilt angle and shift
 * settings. Start then configures the acquisition task from the StemAcquisitionSettings, logs them
 * and calls base.Start. Setters take effect only if called before Start, because every value is
 * read there.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.AutoTools.BusinessLogic;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Functions.Autofunctions;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    internal class StemAutoEucentricAutoFunction : AutoFunctionBase, IAutoFunction
    {
        #region fields
        /// <summary>
        /// This same instance is passed to TaskFactory in the constructor, and Start writes its
        /// scan settings; if TaskFactory returns a preset height task instead, the instance created
        /// here is not handed to that task.
        /// </summary>
        private AcquireStemImageTask acquireStemImageTask;

        private StemAcquisitionSettings acquisitionSettings;
        /// <summary>
        /// When set, Start passes this value to the task. Otherwise Start reads the shift settings from
        /// stored settings.
        /// </summary>
        private MeasureShiftSettings measureShiftSettings;
        /// <summary>
        /// Null means Start falls back to the stored FinalStageTiltAngle setting.
        /// </summary>
        private double? finalStageTiltAngle;

        private static LogMessage Log = new LogMessage(General.LogOriginator, typeof(StemAutoEucentricAutoFunction));
        #endregion

        #region properties
        public StemAcquisitionSettings AcquisitionSettings { set => acquisitionSettings = value; }

        public double FinalStageTiltAngle { set => finalStageTiltAngle = value; }

        public MeasureShiftSettings MeasureShiftSettings { set => measureShiftSettings = value; }
        #endregion

        #region public
        public StemAutoEucentricAutoFunction(StemAcquisitionSettings acquisitionSettings, ProgressUpdateDelegate onProgress, ShowMessageDelegate onMessage, ShowMessageDelegate onNotificationDelegate, ShowMessageDelegate onErrorDelegate) :
            base(onProgress, onMessage, onNotificationDelegate, onErrorDelegate)
        {
            this.acquisitionSettings = acquisitionSettings;
            acquireStemImageTask = new AcquireStemImageTask(null);
            Task = TaskFactory.CreateStemAutoEucentricHeightStageTiltTask(acquireStemImageTask);
            SubscribeFeedbackEvents();

            Id = AutofunctionId.StemAutoEucentricHeight;
        }

        public override void Start()
        {
            // The cast yields null when Task holds any other type, and Start then throws before
            // changing anything.
            var autoEucentricHeightStageTiltTask = Task as StemAutoEucentricHeightStageTiltTask;

            if (autoEucentricHeightStageTiltTask == null)
            {
                throw new System.ArgumentNullException("StemAutoEucentricHeightStageTiltTask is not provided to the AutoFunction");
            }

            var taskSettings = new AutoTools.BusinessLogic.TaskSettingsRetriever("AutoFunctionSettingsGroup/StemAutoEucentricHeightSettings");
            // Several stored keys differ from the property names, for example
            // MaxZMoveDeviationFromExpectation and MinZConvergence, so renaming a property does
            // not rename the key it is read from.
            autoEucentricHeightStageTiltTask.MaximumIterations = taskSettings.RetrieveSetting("MaximumIterations", 5);
            autoEucentricHeightStageTiltTask.MaximumAbsoluteXShift = taskSettings.RetrieveSetting("MaximumAbsoluteXShift", 5e-7);
            autoEucentricHeightStageTiltTask.MaximumAbsoluteShiftDirectionDeviation = taskSettings.RetrieveSetting("MaxAbsoluteShiftDirectionDeviation", 5e-7);
            autoEucentricHeightStageTiltTask.MaximumZMoveDeviationFromExpectation = taskSettings.RetrieveSetting("MaxZMoveDeviationFromExpectation", 5e-7);
            autoEucentricHeightStageTiltTask.MinimumZConvergence = taskSettings.RetrieveSetting("MinZConvergence", 2.5e-7);
            // The height task resets the beam blanker when it finishes; the acquisition task below
            // unblanks before each image and leaves blanking after acquisition off.
            autoEucentricHeightStageTiltTask.ResetBeamBlankerAfterwards = true;
            if (finalStageTiltAngle != null)
            {
                autoEucentricHeightStageTiltTask.FinalStageTiltAngle = finalStageTiltAngle.Value;
            }
            else
            {
                // 15 degrees in radians
                autoEucentricHeightStageTiltTask.FinalStageTiltAngle = taskSettings.RetrieveSetting("FinalStageTiltAngle", 0.2617993877991494);
            }

            autoEucentricHeightStageTiltTask.MinimumCrossCorrelationQuality = taskSettings.RetrieveSetting("MinCrossCorrQuality", 0.01);
            autoEucentricHeightStageTiltTask.MeasureShiftSettings = measureShiftSettings ?? taskSettings.RetrieveMeasureShiftSettings();

            // One frame per image, with no drift-corrected integration, and the beam is not parked
            // in the centre between acquisitions.
            acquireStemImageTask.AcquisitionDescription = "";
            acquireStemImageTask.BlankBeamAfterAcquisition = false;
            acquireStemImageTask.DriftCorrectedFrameIntegration = false;
            acquireStemImageTask.IntegrationCount = 1;
            acquireStemImageTask.ParkBeamInCenter = false;
            acquireStemImageTask.UnBlankBeamBeforeAcquisition = true;

            // GetScanningDetectorByName throws ArgumentException for a null or empty detector
            // name, and GetBinningByResolution throws for a zero width, so bad settings stop Start
            // before base.Start runs.
            acquireStemImageTask.ScanningDetector = Conversions.GetScanningDetectorByName(acquisitionSettings.ScanningDetector);
            // Height is passed but ignored; for example, a 1024 x 1024 request with 4096 as the
            // widest supported X gives binning 4.
            int binning = Conversions.GetBinningByResolution(new System.Drawing.Size(acquisitionSettings.Resolution.X, acquisitionSettings.Resolution.Y));
            acquireStemImageTask.RasterScanParams = new
                Common.Omp.Interface.RasterScanParams {
                DwellTime = acquisitionSettings.DwellTime,
                Binning = binning,
                Size = Common.Omp.Interface.RasterScanImageSize.Full };

            // Dwell time goes through ToMicro so the logged value matches the µs unit in the
            // message.
            Log.Developer2.Information(
                "Start",
                "Starting STEM Auto Eucentric with following acquisition settings: scanning detector = {0}, resolution = {1} x {2} and dwell time = {3} µs.",
                acquisitionSettings.ScanningDetector,
                acquisitionSettings.Resolution.X,
                acquisitionSettings.Resolution.Y,
                Common.Types.DoubleExtensions.ToMicro(acquisitionSettings.DwellTime));

            // base.Start must stay last, so that the task starts only after every setting above
            // has been applied.
            base.Start();
        }
        #endregion
    }
}
