/*
 * Supplies the task objects that the auto functions run. Each Create method returns the task
 * stored through the matching setter-only property when one is set, and then ignores its imaging
 * task argument. Otherwise it builds a new task from the given imaging task and a fixed settings
 * path. Built tasks are not stored, so without a preset every call yields a fresh instance, while
 * a preset is shared by every caller until its property is set back to null. The settings paths
 * match those the auto functions read in their Start methods.
 */
using Rendario.Applications.AutoFunctions.BusinessLogic.Tasks;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    public static class TaskFactory
    {
        /// <summary>
        /// These static fields hold presets only and are shared process-wide; the Create methods
        /// never assign them.
        /// </summary>
        private static AutoFocusBeamTiltTask autoFocusBeamTiltTask;
        private static AutoEucentricHeightStageTiltTask autoEucentricHeightStageTiltTask;
        private static StemAutoEucentricHeightStageTiltTask stemAutoEucentricHeightStageTiltTask;
        private static StemAutoFocusTask stemAutoFocusTask;

        public static StemAutoFocusTask CreateStemAutoFocusTask(Common.Tasks.IImagingTask imagingTask)
        {
            if (stemAutoFocusTask != null)
            {
                return stemAutoFocusTask;
            }
            else
            {
                return new StemAutoFocusTask("AutoFunctionSettingsGroup/StemAutoFocusSettings", imagingTask);
            }
        }

        public static AutoFocusBeamTiltTask CreateTemAutoFocusBeamTiltTask(Common.Tasks.AcquireImageLiveAcquisitionTask imagingTask)
        {
            if (autoFocusBeamTiltTask != null)
            {
                return autoFocusBeamTiltTask;
            }
            else
            {
                return new AutoFocusBeamTiltTask("AutoFunctionSettingsGroup/AutoFocusSettings", null, imagingTask, null, null, null);
            }
        }

        public static AutoEucentricHeightStageTiltTask CreateTemAutoEucentricHeightStageTiltTask(Common.Tasks.IImagingTask imagingTask)
        {
            if (autoEucentricHeightStageTiltTask != null)
            {
                return autoEucentricHeightStageTiltTask;
            }
            else
            {
                return new AutoEucentricHeightStageTiltTask("AutoFunctionSettingsGroup/AutoEucentricHeightStageTiltSettings", imagingTask);
            }
        }

        public static StemAutoEucentricHeightStageTiltTask CreateStemAutoEucentricHeightStageTiltTask(Common.Tasks.IImagingTask imagingTask)
        {
            if (stemAutoEucentricHeightStageTiltTask != null)
            {
                return stemAutoEucentricHeightStageTiltTask;
            }
            else
            {
                return new StemAutoEucentricHeightStageTiltTask("AutoFunctionSettingsGroup/StemAutoEucentricHeightSettings", imagingTask);
            }
        }

        /// <summary>
        /// Assigning null makes the matching Create method build new tasks again.
        /// </summary>
        public static StemAutoFocusTask StemAutoFocusTask { set { stemAutoFocusTask = value; } }

        public static AutoFocusBeamTiltTask AutoFocusBeamTiltTask { set { autoFocusBeamTiltTask = value; } }

        public static AutoEucentricHeightStageTiltTask AutoEucentricStageTiltTask { set { autoEucentricHeightStageTiltTask = value; } }

        public static StemAutoEucentricHeightStageTiltTask StemAutoEucentricStageTiltTask { set { stemAutoEucentricHeightStageTiltTask = value; } }
    }
}
