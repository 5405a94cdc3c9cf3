/*
 * Runs the STEM autofocus task as an auto function. The constructor creates an image acquisition
 * task, gets a StemAutoFocusTask for it from TaskFactory, turns on the beam-blanker reset and
 * hooks up the base class feedback events. Start reads the stigmation flag and the focus level
 * from the StemAutoFocusSettings group, and a method set through Method overrides the stored
 * level. It then configures the acquisition task from the StemAcquisitionSettings, logs them and
 * calls base.Start.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;
using Rendario.Applications.AutoTools.BusinessLogic;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Tasks;
using Rendario.Applications.Functions.Autofunctions;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    internal class StemAutoFocusAutoFunction : AutoFunctionBase, IAutoFunction
    {
        #region fields
        private AcquireStemImageTask acquireStemImageTask;

        private StemAcquisitionSettings acquisitionSettings;
        /// <summary>
        /// Null means Start takes the stored FocusLevels setting instead.
        /// </summary>
        private FocusMethod? focusMethod;

        private static LogMessage Log = new LogMessage(General.LogOriginator, typeof(StemAutoFocusAutoFunction));
        #endregion

        #region properties
        public StemAcquisitionSettings AcquisitionSettings { set => acquisitionSettings = value; }

        public FocusMethod? Method { set => focusMethod = value; }
        #endregion

        #region public
        public StemAutoFocusAutoFunction(StemAcquisitionSettings acquisitionSettings, ProgressUpdateDelegate onProgress, ShowMessageDelegate onMessage, ShowMessageDelegate onNotificationDelegate, ShowMessageDelegate onErrorDelegate) :
            base(onProgress, onMessage, onNotificationDelegate, onErrorDelegate)
        {
            this.acquisitionSettings = acquisitionSettings;
            acquireStemImageTask = new AcquireStemImageTask(null);
            var stemAutoFocusTask = TaskFactory.CreateStemAutoFocusTask(acquireStemImageTask);
            // Set once here rather than in Start, so it also applies to a preset task that
            // TaskFactory may return.
            stemAutoFocusTask.ResetBeamBlankerAfterwards = true;
            Task = stemAutoFocusTask;
            SubscribeFeedbackEvents();

            Id = AutofunctionId.StemAutoFocus;
        }

        public override void Start()
        {
            var stemAutoFocusTask = Task as StemAutoFocusTask;
            if (stemAutoFocusTask == null)
            {
                throw new System.InvalidOperationException("StemAutoFocusTask is null");
            }

            var taskSettings = new AutoTools.BusinessLogic.TaskSettingsRetriever("AutoFunctionSettingsGroup/StemAutoFocusSettings");
            // Read from the settings group on every Start; no property overrides it.
            stemAutoFocusTask.AutoStigmate = taskSettings.RetrieveSetting("AutoStigmate", false);

            if (focusMethod != null)
            {
                // Precise maps to AccuracyLevel.Precise; Rough, and any other enum value, map to
                // AccuracyLevel.Rough.
                switch (focusMethod)
                {
                    case FocusMethod.Precise:
                        stemAutoFocusTask.FocusLevel = AccuracyLevel.Precise;
                        break;
                    case FocusMethod.Rough:
                    default:
                        stemAutoFocusTask.FocusLevel = AccuracyLevel.Rough;
                        break;
                }
            }
            else
            {
                stemAutoFocusTask.FocusLevel = taskSettings.RetrieveSetting("FocusLevels", AccuracyLevel.Rough);
            }

            // Same single-frame setup as the eucentric function: the beam is unblanked before each
            // image and not blanked after it, with no drift-corrected integration.
            acquireStemImageTask.AcquisitionDescription = "";
            acquireStemImageTask.BlankBeamAfterAcquisition = false;
            acquireStemImageTask.DriftCorrectedFrameIntegration = false;
            acquireStemImageTask.IntegrationCount = 1;
            acquireStemImageTask.ParkBeamInCenter = false;
            acquireStemImageTask.UnBlankBeamBeforeAcquisition = true;

            acquireStemImageTask.ScanningDetector = Conversions.GetScanningDetectorByName(acquisitionSettings.ScanningDetector);
            // Turns the requested resolution into binning against the widest supported scan X; for
            // example, a width of 512 against 4096 gives 8, and a zero width throws before
            // base.Start.
            int binning = Conversions.GetBinningByResolution(new System.Drawing.Size(acquisitionSettings.Resolution.X, acquisitionSettings.Resolution.Y));
            acquireStemImageTask.RasterScanParams = new
                Common.Omp.Interface.RasterScanParams {
                DwellTime = acquisitionSettings.DwellTime,
                Binning = binning,
                Size = Common.Omp.Interface.RasterScanImageSize.Full };

            Log.Developer2.Information(
                "Start",
                "Starting STEM Auto Focus with following acquisition settings: scanning detector = {0}, resolution = {1} x {2}, dwell time = {3} µs using the '{4}' focus method.",
                acquisitionSettings.ScanningDetector,
                acquisitionSettings.Resolution.X,
                acquisitionSettings.Resolution.Y,
                Common.Types.DoubleExtensions.ToMicro(acquisitionSettings.DwellTime),
                focusMethod);

            // Called last, so the task starts with every setting above in place.
            base.Start();
        }
        #endregion
    }
}
