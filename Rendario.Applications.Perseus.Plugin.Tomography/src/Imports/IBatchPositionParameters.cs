/*
 * Describes the imported data of one batch position (name, stage coordinates, defocus, mode, four
 * template areas and flags) and the two enums it uses. TomographyDataService copies these values
 * into BatchPositionGroupParameters, and TomographyImportService turns the four template areas
 * into annotation layers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    public interface IBatchPositionParameters
    {
        string Name { get; set; }
        string Comment { get; set; }
        double Defocus { get; set; }
        double StagePositionX { get; set; }
        double StagePositionY { get; set; }
        double StagePositionZ { get; set; }
        double StagePositionA { get; set; }
        BatchPositionStatus BatchPositionStatus { get; set; }
        OperatingMode OperatingMode { get; set; }
        double TiltAxisAngleInDegrees { get; set; }
        TemplateAreaParameters ExposureTemplateAreaParameters { get; set; }
        TemplateAreaParameters TrackingTemplateAreaParameters { get; set; }
        TemplateAreaParameters FocusTemplateAreaParameters { get; set; }
        TemplateAreaParameters ConditionTemplateAreaParameters { get; set; }
        bool LowDoseEnabled { get; set; }
        bool UsePhasePlate { get; set; }
        string OverviewImageName { get; set; }
    }

    public enum BatchPositionStatus
    {
        NotSpecified,
        Initialized,
        Refined,
        Failed,
        Acquired
    };

    /// <summary>
    /// Mapped member by member to the microscope's InstrumentMode in TomographyConverter, so a new
    /// member needs a matching case there or the conversion throws.
    /// </summary>
    public enum OperatingMode
    {
        [Description("Tem")]
        Tem = 0,
        [Description("Eftem")]
        Eftem = 1,
        [Description("Stem")]
        Stem = 2
    };
}
