/*
 * Base for the IOM4 fractionation wrappers. It holds the type-specific COM object and implements
 * the shared limit and file-format members by reading the limits and recording-format interfaces.
 * The limits object is optional; when it is null, the limit members throw NotSupportedException
 * naming the concrete Type, while the file-format members keep working. Subclasses supply Type and
 * their type-specific members.
 */
using System;
using System.Linq;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using IDoseFractionRecordingFormat = Iom4AcquisitionRCW.IDoseFractionRecordingFormat;
using IDoseFractionTypeLimits = Iom4AcquisitionRCW.IDoseFractionTypeLimits;
using OutputFileFormat = TemApp.OneOmp.Interfaces.CameraCapabilities.OutputFileFormat;
using static TemApp.OneOmp.IOM4.Extensions.AcquisitionConversions;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public abstract class CapFractionationSettings<TIOMIFractionationType> : CapFractionationSettingsBase<IDoseFractionTypeLimits, IDoseFractionRecordingFormat> where TIOMIFractionationType : class
    {
        protected TIOMIFractionationType IOMFractionationType { get; }

        protected CapFractionationSettings(TIOMIFractionationType iomFractionationType, IDoseFractionTypeLimits iomDoseFractionTypeLimits,
            IDoseFractionRecordingFormat iomDoseFractionRecordingFormat, bool releaseDoseFractionType = true)
            : base(iomDoseFractionTypeLimits, iomDoseFractionRecordingFormat, releaseDoseFractionType)
        {
            // The fractionation object is mandatory, whereas the limits object may be null.
            IOMFractionationType = iomFractionationType.ThrowWhenNull(nameof(iomFractionationType));
        }

        /// <summary>For fractionation types without limits (all frames): the limits stay null.</summary>
        protected CapFractionationSettings(TIOMIFractionationType iomFractionationType,
            IDoseFractionRecordingFormat iomDoseFractionRecordingFormat, bool releaseDoseFractionType = true)
            : this(iomFractionationType, null, iomDoseFractionRecordingFormat, releaseDoseFractionType)
        {
        }

        /// <summary>
        /// Type comes from the subclass; for example, the message reads "Not relevant for
        /// AllFramesFractionation."
        /// </summary>
        private string NotRelevant => $"Not relevant for {Type}.";

        /// <summary>
        /// Each limit read goes through ThrowWhenNotSupported, so a missing limits object raises
        /// NotSupportedException instead of a NullReferenceException.
        /// </summary>
        protected override int MaxNumberOfFractions => ThrowWhenNotSupported(() => IOMDoseFractionTypeLimits.MaximumNumberOfFractions);

        protected override int FractionIncrementSize => ThrowWhenNotSupported(() => IOMDoseFractionTypeLimits.FractionIncrementSize);

        protected override int NumberOfFrames => ThrowWhenNotSupported(() => IOMDoseFractionTypeLimits.NumberOfFrames);

        /// <summary>
        /// Every application OutputFileFormat value is converted to its IOM4 value, and
        /// SupportsFileFormat is queried with it as an int index. Only the supported values are
        /// kept, and the array is passed through the base class's CacheProperty.
        /// </summary>
        protected override OutputFileFormat[] SupportedFileFormats => CacheProperty(() => Enum.GetValues(typeof(OutputFileFormat)).Cast<OutputFileFormat>().Where(outputFileFormat =>
            IOMDoseFractionRecordingFormat.SupportsFileFormat[(int) outputFileFormat.ToIomOutputFileFormat()]).ToArray());

        protected override OutputFileFormat FileFormat
        {
            // The COM interface exposes FileFormat as an int, so it is cast to the IOM4 enum
            // before being converted to the application enum; the setter reverses this.
            get => ((Iom4AcquisitionRCW.OutputFileFormat) IOMDoseFractionRecordingFormat.FileFormat).ToOmpOutputFileFormat();
            set => IOMDoseFractionRecordingFormat.FileFormat = (int) value.ToIomOutputFileFormat();
        }

        protected override bool SupportsCorrectionChoice => IOMDoseFractionRecordingFormat.SupportsCorrectionChoice;

        protected override bool SaveCorrectedImages
        {
            get => IOMDoseFractionRecordingFormat.SaveCorrectedImages;
            set => IOMDoseFractionRecordingFormat.SaveCorrectedImages = value;
        }

        protected override bool SupportsSavingReferenceImages => IOMDoseFractionRecordingFormat.SupportSavingReferenceImages;

        protected override bool SaveReferenceImages
        {
            get => IOMDoseFractionRecordingFormat.SaveReferenceImages;
            set => IOMDoseFractionRecordingFormat.SaveReferenceImages = value;
        }

        /// <summary>
        /// Only the presence of the limits object is checked; exceptions thrown by the COM call
        /// itself pass through unchanged.
        /// </summary>
        private T ThrowWhenNotSupported<T>(Func<T> function)
        {
            if (IOMDoseFractionTypeLimits == null)
            {
                throw new NotSupportedException(NotRelevant);
            }

            return function.Invoke();
        }
    }
}
