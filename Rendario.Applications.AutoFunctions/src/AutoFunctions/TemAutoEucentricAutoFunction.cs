/*
 * Configures and starts a stage-tilt eucentric height task that takes its images either through a
 * fluorescent screen camera task or through a standard single-frame acquisition task. CreateTask
 * builds the acquisition task, passes it to the task factory and subscribes to feedback events.
 * Start rebuilds the task when UseFluCam no longer matches the held acquisition task, then applies
 * limits and the tilt angle from the stored settings group before calling the base Start. Callers
 * set properties before Start, because Start reads them only then.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.AutoTools.BusinessLogic;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Functions.Autofunctions;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    /// <summary>
    /// Eucentric height alignment by stage tilt in camera imaging mode.
    /// </summary>
    internal class TemAutoEucentricAutoFunction : AutoFunctionBase, IAutoFunction
    {
        #region fields
        /// <summary>
        /// The acquisition task handed to the factory. Its runtime type records which camera the
        /// current Task was built for, and Start compares it with UseFluCam.
        /// </summary>
        private IImagingTask acquireImageTask;

        private TemAcquisitionSettings acquisitionSettings;
        /// <summary>
        /// Null means Start reads the angle from stored settings. The FinalStageTiltAngle setter
        /// fills it.
        /// </summary>
        private double? finalStageTiltAngle;

        private static LogMessage Log = new LogMessage(General.LogOriginator, typeof(TemAutoEucentricAutoFunction));
        #endregion

        #region properties
        public TemAcquisitionSettings AcquisitionSettings { set => acquisitionSettings = value; }

        public double FinalStageTiltAngle { set => finalStageTiltAngle = value; }

        /// <summary>
        /// Read only by CreateTask. A change after construction takes effect at the next Start,
        /// which rebuilds the task.
        /// </summary>
        public bool UseFluCam { get; set; }
        #endregion

        #region public
        public TemAutoEucentricAutoFunction(TemAcquisitionSettings acquisitionSettings, ProgressUpdateDelegate onProgress, ShowMessageDelegate onMessage, ShowMessageDelegate onNotificationDelegate, ShowMessageDelegate onErrorDelegate) :
            base(onProgress, onMessage, onNotificationDelegate, onErrorDelegate)
        {
            this.acquisitionSettings = acquisitionSettings;

            // This runs inside the constructor, before any caller can set UseFluCam. The
            // auto-property is therefore still false here; Start rebuilds the task if UseFluCam
            // has changed since.
            CreateTask();

            Id = AutofunctionId.TemAutoEucentricHeight;
        }

        private void CreateTask()
        {
            if (UseFluCam)
            {
                // The screen camera task tunes gain and exposure itself and returns dewarped
                // images.
                acquireImageTask = new AcquireFlucamImageTask() { OptimizeGainAndExposureTime = true, ReturnDewarpedImages = true };
            }
            else
            {
                // Single-frame acquisition without drift-corrected integration, with the beam
                // unblanked first. Start adds the camera settings later.
                acquireImageTask = new AcquireImageTask() { ContinuousAcquisition = false, AcquisitionDescription = "",  DriftCorrectedFrameIntegration = false, IntegrationCount = 1, UnblankBeamBeforeAcquisition=true };
            }

            // A new Task is built each time this runs, so feedback events are subscribed again for
            // that new instance.
            Task = TaskFactory.CreateTemAutoEucentricHeightStageTiltTask(acquireImageTask);
            SubscribeFeedbackEvents();
        }

        public override void Start()
        {
            // Example: UseFluCam is set to true after construction, while acquireImageTask is
            // still an AcquireImageTask. The check compares true with false, so the task is
            // rebuilt around the screen camera task.
            if (UseFluCam != (acquireImageTask is AcquireFlucamImageTask))
            {
                CreateTask();
            }

            var autoEucentricHeightStageTiltTask = Task as AutoEucentricHeightStageTiltTask;

            // A factory task of another type leaves the cast null, and Start throws before any
            // setting is applied.
            if (autoEucentricHeightStageTiltTask == null)
            {
                throw new System.InvalidOperationException("AutoEucentricHeightStageTiltTask is null");
            }

            var taskSettings = new AutoTools.BusinessLogic.TaskSettingsRetriever("AutoFunctionSettingsGroup/AutoEucentricHeightStageTiltSettings");
            autoEucentricHeightStageTiltTask.MaximumIterations = taskSettings.RetrieveSetting("MaximumIterations", 5);
            autoEucentricHeightStageTiltTask.MaximumAbsoluteXShift = taskSettings.RetrieveSetting("MaximumAbsoluteXShift", 5e-7);
            autoEucentricHeightStageTiltTask.MaximumAbsoluteShiftDirectionDeviation = taskSettings.RetrieveSetting("MaxAbsoluteShiftDirectionDeviation", 5e-7);
            autoEucentricHeightStageTiltTask.MaximumZMoveDeviationFromExpectation = taskSettings.RetrieveSetting("MaxZMoveDeviationFromExpectation", 5e-7);
            autoEucentricHeightStageTiltTask.MinimumZConvergence = taskSettings.RetrieveSetting("MinZConvergence", 2.5e-7);
            // An explicitly set angle overrides the stored setting. Both values are in radians.
            if (finalStageTiltAngle != null)
            {
                autoEucentricHeightStageTiltTask.FinalStageTiltAngle = finalStageTiltAngle.Value;
            }
            else
            {
                // 15 degrees in radians
                autoEucentricHeightStageTiltTask.FinalStageTiltAngle = taskSettings.RetrieveSetting("FinalStageTiltAngle", 0.2617993877991494);
            }
            // Each setting falls back to the shown default when nothing is stored under that key.
            autoEucentricHeightStageTiltTask.MinimumCrossCorrelationQuality = taskSettings.RetrieveSetting("MinCrossCorrQuality", 0.01);
            // The shift settings always come from stored settings, because this class has no field
            // to override them.
            autoEucentricHeightStageTiltTask.MeasureShiftSettings = taskSettings.RetrieveMeasureShiftSettings();

            // Only the standard acquisition task takes camera settings. The fluorescent screen
            // camera task adjusts its own gain and exposure.
            if (acquireImageTask is AcquireImageTask)
            {
                ((acquireImageTask) as AcquireImageTask).AcquisitionSettings = AcquisitionSettingsRetriever.Retrieve(acquisitionSettings);
            }
            // Called last, so the task starts with every value above already in place.
            base.Start();
        }
        #endregion
    }
}
