/*
 * Abstract camera context for acquisitions that record dose fractions. It translates the storage
 * parameters and fractionation type handed to it through IFractionatingCameraContext into settings
 * on the capability acquisition mode's DoseFractionation object. The explicit interface members
 * route through protected virtual methods, so subclasses can change single steps. Setting the
 * storage parameters applies file location, file format, correction choice and reference-image
 * saving in that order, each working on the fractionation settings current at that moment.
 * Fractionation get and set do nothing when the mode does not support dose fractionation.
 */
using System;
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using ICameraContext = Rendario.Applications.Common.Omp.Interface.Interface.ICameraContext;
using IFractionatingCameraContext = Rendario.Applications.Common.Omp.Interface.Interface.IFractionatingCameraContext;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public abstract class CapFractionatingCameraContext<TIomCameraDetector> : CapCameraContext<TIomCameraDetector>, IFractionatingCameraContext
        where TIomCameraDetector : class, IIomCameraDetector
    {
        /// <summary>
        /// Only stored and returned through the interface here; nothing in this class passes it to
        /// the acquisition mode.
        /// </summary>
        protected bool AlignIntegratedImage { get; private set; }
        protected IImageStorageParameters FractionStorageParameters { get; private set; }

        /// <summary>
        /// Read live from the current fractionation settings on every access, not cached.
        /// </summary>
        protected int NumberOfFrames
        {
            get { return CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.NumberOfFrames; }
        }

        protected CapFractionatingCameraContext(IPlatformAccess platformAccess, TIomCameraDetector iomCameraDetector, ICapCameraAcquisitionMode acquisitionMode) :
            base(platformAccess, iomCameraDetector, acquisitionMode)
        {
        }

        protected virtual void SetFractionStorageParameters(IImageStorageParameters fractionStorageParameters)
        {
            // The parameters are stored before any step runs. If a later step throws, the property
            // already holds the new value while only the earlier steps have been applied.
            FractionStorageParameters = fractionStorageParameters;
            SetFileLocation(fractionStorageParameters);
            SetFileFormat(fractionStorageParameters);
            SetCorrectedImagesChoice(fractionStorageParameters);
            SetSavingReferenceImages(fractionStorageParameters);
        }

        protected virtual void SetFileLocation(IImageStorageParameters fractionStorageParameters)
        {
            CapCameraAcquisitionMode.DoseFractionRecording.RelativePath = fractionStorageParameters.Path;
            CapCameraAcquisitionMode.DoseFractionRecording.FileNamePrefix = fractionStorageParameters.FileNamePrefix;
        }

        protected virtual void SetFileFormat(IImageStorageParameters fractionStorageParameters)
        {
            // The type check uses the fractionation settings already present, so the resulting
            // format depends on the fractionation type set before this call.
            if (CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.Type == FractionationType.AllFramesFractionation)
            {
                // All-frames fractionation always writes TIFF_EER, whatever file format was
                // requested.
                CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.FileFormat =
                    OutputFileFormat.TIFF_EER;
                return;
            }

            switch (fractionStorageParameters.FileFormat)
            {
                case ImageFileFormat.Dm4:
                    CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.FileFormat =
                        OutputFileFormat.DM4;
                    break;
                case ImageFileFormat.Mrc:
                    // Packed MRC needs both conditions. For example, Mrc with the packed format on
                    // a mode without a correction choice still gets plain MRC.
                    if (CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SupportsCorrectionChoice &&
                        fractionStorageParameters.DoseFractionationOutputFormat ==
                        DoseFractionationOutputFormat.DoseFractionationOutputFormatMRCPacked)
                    {
                        CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.FileFormat =
                            OutputFileFormat.MRCPacked;
                    }
                    else
                    {
                        CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.FileFormat =
                            OutputFileFormat.MRC;
                    }

                    break;
                case ImageFileFormat.Tiff:
                    // Prefers LZW-compressed TIFF when the mode lists it among its supported
                    // formats, otherwise falls back to plain TIFF.
                    if (CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SupportedFileFormats.Contains(
                            OutputFileFormat.TIFF_LZW))
                    {
                        CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.FileFormat =
                            OutputFileFormat.TIFF_LZW;
                    }
                    else
                    {
                        CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.FileFormat =
                            OutputFileFormat.TIFF;
                    }

                    break;
                default:
                    // Any file format other than Dm4, Mrc or Tiff is rejected, leaving the
                    // settings from the location step already applied.
                    throw new ArgumentOutOfRangeException(nameof(fractionStorageParameters.FileFormat),
                        fractionStorageParameters.FileFormat,
                        null);
            }
        }

        protected virtual void SetCorrectedImagesChoice(IImageStorageParameters fractionStorageParameters)
        {
            // When the mode offers no correction choice, the requested output format is ignored
            // and SaveCorrectedImages is left as it was, without throwing.
            if (CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SupportsCorrectionChoice)
            {
                switch (fractionStorageParameters.DoseFractionationOutputFormat)
                {
                    case DoseFractionationOutputFormat.DoseFractionationOutputFormatSTDSSummedCorrected:
                        CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SaveCorrectedImages = true;
                        break;
                    case DoseFractionationOutputFormat.DoseFractionationOutputFormatMRCPacked:
                    case DoseFractionationOutputFormat.DoseFractionationOutputFormatMRCUnpacked:
                        CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SaveCorrectedImages = false;
                        break;
                    default:
                        // Any other output format throws, but only on modes that support the
                        // choice.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        protected virtual void SetSavingReferenceImages(IImageStorageParameters fractionStorageParameters)
        {
            if (CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SupportsSavingReferenceImages)
            {
                // One flag covers both references: asking for either the dark or the gain
                // reference turns saving on.
                CapCameraAcquisitionMode.DoseFractionation.FractionationSettings.SaveReferenceImages =
                    fractionStorageParameters.StoreDarkReferenceImage || fractionStorageParameters.StoreGainReferenceImage;
            }
        }

        protected virtual IFractionationType GetFractionation()
        {
            if (!CapCameraAcquisitionMode.SupportsDoseFractionation)
            {
                // Returns null rather than throwing for modes without dose fractionation, so
                // callers must handle a missing value.
                return null;
            }

            return CapCameraAcquisitionMode.DoseFractionation.FractionationSettings
                .ToOmpFractionationType();
        }

        protected virtual void SetFractionation(IFractionationType fractionationType)
        {
            if (!CapCameraAcquisitionMode.SupportsDoseFractionation)
            {
                return;
            }

            // Unsupported modes silently ignore the value, so a later get still returns null.
            CapCameraAcquisitionMode.DoseFractionation.CreateFractionationSettings(fractionationType);
        }

        #region IFractionatingCameraContext implementation

        bool IFractionatingCameraContext.AlignIntegratedImage
        {
            get => AlignIntegratedImage;
            set => AlignIntegratedImage = value;
        }

        IFractionationType IFractionatingCameraContext.Fractionation
        {
            get => GetFractionation();
            set => SetFractionation(value);
        }

        IImageStorageParameters IFractionatingCameraContext.FractionStorageParameters
        {
            get => FractionStorageParameters;
            // The setter runs the full apply sequence, while the getter returns only the stored
            // object.
            set => SetFractionStorageParameters(value);
        }

        int IFractionatingCameraContext.NumberOfFrames => NumberOfFrames;

        #endregion
    }
}
