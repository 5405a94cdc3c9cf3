namespace TemApp.OneOmp.Generic.Ceta
{
    using Acquisition = Rendario.SharedObjects.Acquisition;
    using System;
    using System.Collections.Generic;
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Types;
    using Rendario.SharedObjects;
    using OneOmp.Generic.Camera;
    using OneOmp.Interfaces;

    /// <summary>Represents parameters of a CETA acquisition and object for their sharing between entities involved in the acquisition (clients and servers).</summary>
    public class CetaAcqParams : CameraAcqParams<IIomCetaCameraDetector, ICetaCameraDetector>, ICetaAcqParams
    {
        /// <summary>Gets the minimum number of the sub-frames to be summed.</summary>
        protected virtual int MinFramesSummed { get; }

        /// <summary>Gets the maximum number of the sub-frames to be summed.</summary>
        protected virtual int MaxFramesSummed { get; }

        /// <summary>Gets or sets the number of the sub-frames to be summed.</summary>
        protected virtual int FramesSummed { get; set; }

        /// <summary>Gets or sets the value indicating that noise reduction is enabled or not.</summary>
        protected virtual bool NoiseReduction { get; set; }

        /// <summary>Gets or sets the readout mode.</summary>
        protected virtual ReadoutMode ReadoutMode { get; set; }

        /// <summary>Gets or sets the value indicating that the rolling shutter is used or not.</summary>
        protected virtual bool RollingShutter { get; set; }

        /// <summary>Initializes a new instance of the <see cref="T:TemApp.OneOmp.Generic.Ceta.CetaAcqParams" /> class.</summary>
        /// <param name="iomCameraDetector">The IOM CETA camera detector.</param>
        /// <param name="cameraDetector">The OMP CETA camera detector.</param>
        public CetaAcqParams(IIomCetaCameraDetector iomCameraDetector, ICetaCameraDetector cameraDetector) : base(iomCameraDetector, cameraDetector)
        {
            // The allowed range of summed sub-frames comes from the detector and must be read
            // before SetDefaults, which checks against it.
            var significantDigitRange = IomCameraDetector.SupportedNumberOfCombinedSubFramesRange;
            MinFramesSummed = significantDigitRange.Minimum;
            MaxFramesSummed = significantDigitRange.Maximum;

            // Can throw CameraAcqParamsException when the configured defaults break the noise
            // reduction or range rules, so construction fails on a bad configuration.
            SetDefaults();
        }

        /// <summary>Initializes parameters of camera/detector-specific acquisition, such as such as chamber cover, exposure time or sub-area.</summary>
        /// <param name="acquisitionSettings">Acquisition settings.</param>
        protected override void FromSharedAcquisition(Acquisition acquisitionSettings)
        {
            base.FromSharedAcquisition(acquisitionSettings);

            // No input dictionary leaves both values at their defaults.
            Dictionary<string, object> cameraSpecificInput = acquisitionSettings.Camera.CameraSpecificInput;
            if (cameraSpecificInput == null)
            {
                return;
            }

            // Values taken from shared input are not checked against the range or the noise
            // reduction rule that SetDefaults applies.
            if (cameraSpecificInput.TryGetValue("CetaFramesSummed", out var cetaFramesSummed))
            {
                try
                {
                    // Convert.ToInt32 also accepts numeric strings and rounds doubles, so 2.5
                    // becomes 2; a non-numeric string throws FormatException, which is not wrapped
                    // here.
                    FramesSummed = Convert.ToInt32(cetaFramesSummed);
                }
                catch (InvalidCastException ex)
                {
                    throw new InvalidOperationException($"Invalid data in camera specific input ({"CetaFramesSummed"})", ex);
                }
            }

            if (cameraSpecificInput.TryGetValue("CetaNoiseReductionEnabled", out var noiseReductionEnabled))
            {
                try
                {
                    NoiseReduction = Convert.ToBoolean(noiseReductionEnabled);
                }
                catch (InvalidCastException ex)
                {
                    throw new InvalidOperationException($"Invalid data in camera specific input ({"CetaNoiseReductionEnabled"})", ex);
                }
            }
        }

        /// <summary>Fills acquisition settings by parameters of camera/detector-specific acquisition, such as such as chamber cover, exposure time or sub-area.</summary>
        /// <returns>The acquisition settings.</returns>
        protected override Acquisition ToSharedAcquisition()
        {
            var acquisitionSettings = base.ToSharedAcquisition();
            var cameraSpecificInput = acquisitionSettings.Camera.CameraSpecificInput;

            // Existing entries win; only missing keys get the current property values.
            if (!cameraSpecificInput.ContainsKey("CetaFramesSummed"))
            {
                var framesSummed = FramesSummed;
                cameraSpecificInput.Add("CetaFramesSummed", framesSummed);
            }

            if (!cameraSpecificInput.ContainsKey("CetaNoiseReductionEnabled"))
            {
                var noiseReduction = NoiseReduction;
                cameraSpecificInput.Add("CetaNoiseReductionEnabled", noiseReduction);
            }

            return acquisitionSettings;
        }

        private void SetDefaults()
        {
            FramesSummed = AcquisitionConfigurationSection.FramesSummed;
            NoiseReduction = AcquisitionConfigurationSection.NoiseReduction;
            ReadoutMode = AcquisitionConfigurationSection.ReadoutMode;
            RollingShutter = AcquisitionConfigurationSection.RollingShutter;

            // Noise reduction is only allowed with a single frame, so for example NoiseReduction
            // true and FramesSummed 2 is rejected.
            if (NoiseReduction && FramesSummed > 1)
            {
                throw new CameraAcqParamsException("The CETA noise reduction is enabled but the FramesSummed parameter is bigger than 1.");
            }

            // Both bounds are inclusive; for example a range of 1 to 8 accepts 1 and 8 but rejects
            // 0 and 9.
            if (FramesSummed < MinFramesSummed || FramesSummed > MaxFramesSummed)
            {
                throw new CameraAcqParamsException($"The FramesSummed parameter is out of range; it should be between {MinFramesSummed} and {MaxFramesSummed}");
            }
        }

        #region ICetaAcqParams

        /// <summary>Gets the CETA camera detector.</summary>
        ICetaCameraDetector ICetaAcqParams.CetaCameraDetector => CameraDetector;

        /// <summary>Gets the maximum number of the sub-frames to be summed.</summary>
        int ICetaAcqParams.MaxFramesSummed => MaxFramesSummed;

        /// <summary>Gets the minimum number of the sub-frames to be summed.</summary>
        int ICetaAcqParams.MinFramesSummed => MinFramesSummed;

        /// <summary>Gets or sets the number of the sub-frames to be summed.</summary>
        int ICetaAcqParams.FramesSummed
        {
            get => FramesSummed;
            set => FramesSummed = value;
        }

        /// <summary>Gets or sets the value indicating that noise reduction is enabled or not.</summary>
        bool ICetaAcqParams.NoiseReduction
        {
            get => NoiseReduction;
            set => NoiseReduction = value;
        }

        /// <summary>Gets or sets the readout mode.</summary>
        ReadoutMode ICetaAcqParams.ReadoutMode
        {
            get => ReadoutMode;
            set => ReadoutMode = value;
        }

        /// <summary>Gets or sets the value indicating that the rolling shutter is used or not.</summary>
        bool ICetaAcqParams.RollingShutter
        {
            get => RollingShutter;
            set => RollingShutter = value;
        }

        #endregion
    }
}
