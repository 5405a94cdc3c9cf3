/*
 * Declares output file formats and fractionation settings: limits on fraction count and increment,
 * frame count, a chosen format from a supported list, and optional saving of corrected or
 * reference images, each beside its support flag. The equidistant variant adds a settable fraction
 * count.
 */
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public enum OutputFileFormat
    {
        /// <summary>
        /// As the first member, Unknown is the default value of an unset OutputFileFormat.
        /// </summary>
        Unknown,
        MRC,
        MRCPacked,
        TIFF,
        TIFF_LZW,
        TIFF_EER,
        DM4
    }

    public interface ICapFractionationSettings
    {
        FractionationType Type { get; }
        int MaxNumberOfFractions { get; }
        int FractionIncrementSize { get; }
        int NumberOfFrames { get; }
        OutputFileFormat[] SupportedFileFormats { get; }
        OutputFileFormat FileFormat { get; set; }
        bool SupportsCorrectionChoice { get; }
        bool SaveCorrectedImages { get; set; }

        bool SupportsSavingReferenceImages { get; }
        bool SaveReferenceImages { get; set; }
    }

    public interface ICapFractionationSettingsEquidistant : ICapFractionationSettings
    {
        int NumberOfFractions { get; set; }
    }
}
