/*
 * Runs the TEM beam-tilt autofocus as an auto function. The constructor wraps a live acquisition
 * task, configured from the TEM acquisition settings through AcquisitionSettingsRetriever, and
 * obtains the beam-tilt task for it from TaskFactory. Start reads the iteration and change limits
 * from the AutoFocusSettings group and fixes the remaining options in code. It then applies the
 * current acquisition settings to the task's own acquisition task before calling base.Start.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.AutoTools.BusinessLogic;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Functions.Autofunctions;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    internal class TemAutoFocusAutoFunction : AutoFunctionBase, IAutoFunction
    {
        #region fields
        private TemAcquisitionSettings acquisitionSettings;
        /// <summary>
        /// When null, Start reads the shift settings from the stored settings group.
        /// </summary>
        private MeasureShiftSettings measureShiftSettings;

        private static LogMessage Log = new LogMessage(General.LogOriginator, typeof(TemAutoFocusAutoFunction));
        #endregion

        #region properties
        public TemAcquisitionSettings AcquisitionSettings { set => acquisitionSettings = value; }

        public MeasureShiftSettings MeasureShiftSettings { set => measureShiftSettings = value; }

        #endregion

        #region public
        public TemAutoFocusAutoFunction(TemAcquisitionSettings acquisitionSettings, ProgressUpdateDelegate onProgress, ShowMessageDelegate onMessage, ShowMessageDelegate onNotificationDelegate, ShowMessageDelegate onErrorDelegate) :
            base(onProgress, onMessage, onNotificationDelegate, onErrorDelegate)
        {
            this.acquisitionSettings = acquisitionSettings;
            Task = TaskFactory.CreateTemAutoFocusBeamTiltTask(new AcquireImageLiveAcquisitionTask(null)
            {
                AcquisitionSettings = AcquisitionSettingsRetriever.Retrieve(acquisitionSettings)
            });
            SubscribeFeedbackEvents();

            Id = AutofunctionId.TemAutoFocus;
        }
        
        public override void Start()
        {
            // Null when Task is of any other type; Start then throws without starting the task.
            var autoFocusBeamTiltTask = Task as AutoFocusBeamTiltTask;

            if (autoFocusBeamTiltTask == null)
            {
                throw new System.ArgumentNullException("AutoFocusBeamTiltTask is not provided to the AutoFunction");
            }

            var taskSettings = new AutoTools.BusinessLogic.TaskSettingsRetriever("AutoFunctionSettingsGroup/AutoFocusSettings");
            autoFocusBeamTiltTask.MaximumIterations = taskSettings.RetrieveSetting("MaximumIterations", 4);
            autoFocusBeamTiltTask.MaximumFocusChange = taskSettings.RetrieveSetting("MaximumFocusChange", .00000025);
            autoFocusBeamTiltTask.MaximumAstigmatismChange = taskSettings.RetrieveSetting("MaximumAstigmatismChange", .0000001);
            autoFocusBeamTiltTask.IterateToDefocus = taskSettings.RetrieveSetting("IterateToDefocus", 0.0);
            // These options are fixed here rather than read from settings: no eucentric
            // correction, no stigmation, zero target defocus, the rough focus method and no
            // three-image method.
            autoFocusBeamTiltTask.ApplyEucentricCorrection = false;
            autoFocusBeamTiltTask.AutoStigmate = false;
            autoFocusBeamTiltTask.DesiredDefocus = 0.0;
            autoFocusBeamTiltTask.FocusMethod = Rendario.Applications.AutoFunctions.Datamodel.FocusAdjustmentMethod.Rough;
            autoFocusBeamTiltTask.UseThreeImageMethod = false;
            autoFocusBeamTiltTask.MeasureShiftSettings = measureShiftSettings ?? taskSettings.RetrieveMeasureShiftSettings();
            // Applied again through the task's own AcquisitionTask, so settings given through the
            // setter after construction also take effect, and so does a preset task from
            // TaskFactory.
            autoFocusBeamTiltTask.AcquisitionTask.AcquisitionSettings = AcquisitionSettingsRetriever.Retrieve(acquisitionSettings);

            // Must stay last, so that the task starts with these values.
            base.Start();
        }
        #endregion
    }
}
