/*
 * Area kinds as they appear in imported data; TomographyConverter maps each member to the matching
 * TemplateAreaType by name, not by number.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    public enum TemplateAreaTypeCommon
    {
        [Description("Tracking Area")]
        T_TrackingArea = 0,
        [Description("Exposure Area")]
        T_ExposureArea = 1,
        [Description("Focus Area")]
        T_FocusArea = 2,
        [Description("Condition Area")]
        T_ConditionArea = 3
    }
}
