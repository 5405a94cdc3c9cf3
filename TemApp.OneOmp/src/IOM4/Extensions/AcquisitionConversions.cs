/*
 * Translates values between the IOM 4 acquisition COM interop types and the OMP interface types,
 * with one static extension method per direction and type. Each method is a stateless switch that
 * returns the matching value. Anything without a case throws ArgumentOutOfRangeException carrying
 * the parameter name and the offending value. No method depends on another or on call order.
 * Correction mode, readout area and output file format convert in both directions, acquisition
 * state converts only toward OMP, and fractionation converts only toward an IOM interface GUID.
 */
using System;
using Rendario.Applications.Common.Omp.Interface;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;
using Iom4AcquisitionRCW;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the IOM's Acquisition module.
    /// </summary>
    public static class AcquisitionConversions
    {
        /// <summary>
        /// Converts an IOM 4 image correction mode to the equivalent OMP version.
        /// </summary>
        public static CorrectionMode ToOmpCorrectionMode(this ImageCorrectionMode imageCorrectionMode)
        {
            // Round-trips with ToIomImageCorrectionMode below: each of the three modes maps back
            // to the value it came from, so a change to a case here needs the matching change
            // there.
            switch (imageCorrectionMode)
            {
                case ImageCorrectionMode.eNoCorrection:
                    return CorrectionMode.CorrectionNone;
                case ImageCorrectionMode.eFlatFieldCorrection:
                    return CorrectionMode.CorrectionFlatField;
                case ImageCorrectionMode.eDarkImageSubtraction:
                    return CorrectionMode.CorrectionDarkImageSubtraction;
                default:
                    // Any IOM value outside the three cases ends here, and the exception carries
                    // that value so the unmapped mode shows in the message.
                    throw new ArgumentOutOfRangeException(nameof(imageCorrectionMode), imageCorrectionMode, null);
            }
        }

        /// <summary>
        /// Converts an OMP image correction mode to the equivalent IOM 4 version.
        /// </summary>
        public static ImageCorrectionMode ToIomImageCorrectionMode(this CorrectionMode correctionMode)
        {
            switch (correctionMode)
            {
                case CorrectionMode.CorrectionNone:
                    return ImageCorrectionMode.eNoCorrection;
                case CorrectionMode.CorrectionFlatField:
                    return ImageCorrectionMode.eFlatFieldCorrection;
                case CorrectionMode.CorrectionDarkImageSubtraction:
                    return ImageCorrectionMode.eDarkImageSubtraction;
                default:
                    throw new ArgumentOutOfRangeException(nameof(correctionMode), correctionMode, null);
            }
        }

        /// <summary>
        /// Converts an IOM 4 acquisition state to the equivalent OMP server task state.
        /// </summary>
        public static ServerTaskState ToOmpServerTaskState(this AcquisitionState acquisitionState)
        {
            // Converts only toward OMP. Idle maps to ServerTaskStateIdle, whereas the
            // acquisition-core TaskState conversion maps its idle state to ServerTaskStateReady,
            // so the two sources report an idle task differently.
            switch (acquisitionState)
            {
                case AcquisitionState.eAcquiring:
                    return ServerTaskState.ServerTaskStateRunning;
                case AcquisitionState.eAborting:
                    return ServerTaskState.ServerTaskStateAborting;
                case AcquisitionState.eIdle:
                    return ServerTaskState.ServerTaskStateIdle;
                default:
                    throw new ArgumentOutOfRangeException(nameof(acquisitionState), acquisitionState, null);
            }
        }

        /// <summary>
        /// Picks the IOM fractionation interface by the runtime type of the OMP object and returns
        /// that interface's GUID through Type.GUID. Type patterns never match null, so a null
        /// argument reaches the default case and throws. If an object implemented both OMP
        /// interfaces, the equidistant case would win because the cases are tested in order.
        /// </summary>
        public static Guid ToIomInterfaceId(this IFractionationType fractionationType)
        {
            switch (fractionationType)
            {
                case IEquidistantFractionation _:
                    return typeof(IEquidistantFractions).GUID;
                // EER fractionation corresponds to the all-frames-as-fractions interface, and this
                // must agree with the AllFramesFractionation case in the enum overload below,
                // which returns the same GUID.
                case IEerFractionation _:
                    return typeof(IAllFramesAsFractions).GUID;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fractionationType), fractionationType, null);
            }
        }

        /// <summary>
        /// Enum counterpart of the overload above, for callers that hold only the fractionation
        /// kind; both overloads must return the same GUID for the same kind.
        /// </summary>
        public static Guid ToIomInterfaceId(this FractionationType fractionationType)
        {
            switch (fractionationType)
            {
                case FractionationType.EquidistantFractionation:
                    return typeof(IEquidistantFractions).GUID;
                case FractionationType.AllFramesFractionation:
                    return typeof(IAllFramesAsFractions).GUID;
                default:
                    throw new ArgumentOutOfRangeException(nameof(fractionationType), fractionationType, null);
            }
        }

        public static CameraReadoutArea ToOmpCameraReadoutArea(this FixedReadoutArea fixedReadoutArea)
        {
            switch (fixedReadoutArea)
            {
                case FixedReadoutArea.eFullSensor:
                    return CameraReadoutArea.FullSensor;
                case FixedReadoutArea.eQuarterSensor:
                    return CameraReadoutArea.QuarterSensor;
                case FixedReadoutArea.eEighthSensor:
                    return CameraReadoutArea.EighthSensor;
                // User-defined is listed only to send it to the throw because it has no fixed OMP
                // readout area. Only the full, quarter and eighth sizes convert, and they
                // round-trip with ToIomFixedReadoutArea.
                case FixedReadoutArea.eUserDefined:
                default:
                    throw new ArgumentOutOfRangeException(nameof(fixedReadoutArea), fixedReadoutArea, null);
            }
        }

        public static FixedReadoutArea ToIomFixedReadoutArea(this CameraReadoutArea cameraReadoutArea)
        {
            switch (cameraReadoutArea)
            {
                case CameraReadoutArea.FullSensor:
                    return FixedReadoutArea.eFullSensor;
                case CameraReadoutArea.QuarterSensor:
                    return FixedReadoutArea.eQuarterSensor;
                case CameraReadoutArea.EighthSensor:
                    return FixedReadoutArea.eEighthSensor;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cameraReadoutArea), cameraReadoutArea, null);
            }
        }

        /// <summary>
        /// The unqualified OutputFileFormat in this class is the IOM enum, as its e-prefixed
        /// members show. The OMP-side enum has the same simple name, so it is always written fully
        /// qualified.
        /// </summary>
        public static OutputFileFormat ToIomOutputFileFormat(this TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat outputFileFormat)
        {
            switch (outputFileFormat)
            {
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.MRC:
                    return OutputFileFormat.eMrcUncompressed;
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.MRCPacked:
                    return OutputFileFormat.eMrcPacked;
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.TIFF:
                    return OutputFileFormat.eTiffUncompressed;
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.TIFF_LZW:
                    return OutputFileFormat.eTiffLzw;
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.TIFF_EER:
                    return OutputFileFormat.eTiffEer;
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.DM4:
                    return OutputFileFormat.eDm4;
                // Unknown is named only so it falls through to the throw, since it has no IOM file
                // format. The other six formats round-trip with ToOmpOutputFileFormat; for example
                // TIFF_LZW goes to eTiffLzw and back.
                case TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.Unknown:
                default:
                    throw new ArgumentOutOfRangeException(nameof(outputFileFormat), outputFileFormat, null);
            }
        }

        public static TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat ToOmpOutputFileFormat(this OutputFileFormat outputFileFormat)
        {
            switch (outputFileFormat)
            {
                case OutputFileFormat.eMrcUncompressed:
                    return TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.MRC;
                case OutputFileFormat.eMrcPacked:
                    return TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.MRCPacked;
                case OutputFileFormat.eTiffUncompressed:
                    return TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.TIFF;
                case OutputFileFormat.eTiffLzw:
                    return TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.TIFF_LZW;
                case OutputFileFormat.eTiffEer:
                    return TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.TIFF_EER;
                case OutputFileFormat.eDm4:
                    return TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat.DM4;
                default:
                    throw new ArgumentOutOfRangeException(nameof(outputFileFormat), outputFileFormat, null);
            }
        }
    }
}
