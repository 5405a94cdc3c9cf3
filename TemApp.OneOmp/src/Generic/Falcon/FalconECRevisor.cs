namespace TemApp.OneOmp.Generic.Falcon
{
    using System;
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.Interface;

    using TemApp.OneOmp.Generic.Camera;

    /// <summary>
    ///   Implements the set of Falcon EC revisors.
    /// </summary>
    public class FalconECRevisor : Revisor<IFalconECAcqParams, IFalconECContext>
    {
        /// <summary>
        /// Holds the correction mode read from the context between SetParametersToContext and
        /// CheckSetParameters; None means no check is made.
        /// </summary>
        private CorrectionMode SpecifiedMode { get; set; } = CorrectionMode.None;

        /// <summary>
        ///   Sets the settings for the acquisition.
        /// </summary>
        /// <param name="acqParams">
        ///   The settings of the acquisition which were inputted by user.
        /// </param>
        /// <param name="context">
        ///   The context of the acquisition.
        /// </param>
        /// <param name="continuousAcquisition">
        ///   The value indicating whether the context is for the continuous acquisition (preview).
        /// </param>
        protected override void SetParametersToContext(IFalconECAcqParams acqParams, IFalconECContext context, bool continuousAcquisition)
        {
            base.SetParametersToContext(acqParams, context, continuousAcquisition);

            context.ElectronCounting = acqParams.ElectronCounting;
            context.AlignIntegratedImage = acqParams.AlignIntegratedImage;

            // The label is built from the local time to the second, so two acquisitions started
            // within the same second get the same label.
            context.RecordingLabel = $"TEMApps_{DateTime.Now:yyyyMMdd_HHmmss}";

            // Generally, we don't use the final image (which represents the corrected one when the intermediated frames are recorded)
            // because it is often of lower quality than that of manually corrected one using separate acquisitions
            context.RecordFinalImage = false;

            // Must run after the base call, because it reads the readout and fractionation
            // settings and overwrites the context fractionation.
            SetFractionationToContext(acqParams, context);

            // Captured after the base call and the fractionation setup, so it records the mode the
            // context holds at that point for the later check.
            SpecifiedMode = context.CorrectionMode;

            // In method CheckSetParameters, check SpecifiedMode and revise to required level available.
        }

        /// <summary>
        ///   Updates the settings for the acquisition with values from context (computed after the preparation).
        /// </summary>
        /// <param name="acqParams">
        ///   The settings of the acquisition.
        /// </param>
        /// <param name="context">
        ///   The context of the acquisition.
        /// </param>
        protected override void GetParametersFromContext(IFalconECAcqParams acqParams, IFalconECContext context)
        {
            base.GetParametersFromContext(acqParams, context);

            acqParams.ElectronCounting = context.ElectronCounting;
            acqParams.AlignIntegratedImage = context.AlignIntegratedImage;
            acqParams.FractionationType = context.Fractionation;

            // Release the SpecifiedMode value so it can be revised and updated in next acquisition.
            SpecifiedMode = CorrectionMode.None;
        }

        /// <summary>
        /// Throws when the context cannot provide the dark or full correction mode that was
        /// requested, rather than quietly acquiring with less correction.
        /// </summary>
        protected override void CheckSetParameters(IFalconECAcqParams acqParams, IFalconECContext context)
        {
            base.CheckSetParameters(acqParams, context);

            // SpecifiedMode is reset to None in GetParametersFromContext, so a check made without
            // a new SetParametersToContext does nothing.
            switch (SpecifiedMode)
            {
                case CorrectionMode.Incomplete:
                    {
                        // Check incomplete correction mode, nothing to do for Falcon/Falcon 4.
                        // It is responsibility of the acquisition to assume that incomplete correction mode is fulfilled by implementation of this method.
                        break;
                    }

                case CorrectionMode.Dark:
                    {
                        CheckDarkCorrectionModeAvailability(acqParams, context);
                        break;
                    }

                case CorrectionMode.Full:
                    {
                        CheckFullCorrectionModeAvailability(acqParams, context);
                        break;
                    }

                default:
                    {
                        // Nothing to do
                        break;
                    }
            }
        }

        /// <summary>
        /// Fractionation is applied only when intermediate images are recorded and the
        /// fractionation type is present and enabled; otherwise it is cleared so an earlier setting
        /// is not carried over.
        /// </summary>
        private void SetFractionationToContext(IFalconECAcqParams acqParams, IFractionatingCameraContext context)
        {
            if (acqParams.Readout.IntermediateImages && acqParams.FractionationType?.Enabled == true)
            {
                // Checks the fractionation type against this detector before it goes into the
                // context.
                VerifyFractionationType(acqParams.FalconECCameraDetector, acqParams.FractionationType, acqParams.FalconECCameraDetector.CameraType.ToString());
                context.Fractionation = acqParams.FractionationType;
                context.FractionStorageParameters = acqParams.FractionStorageParameters;
            }
            else
            {
                // The storage parameters are left untouched here; only the fractionation is
                // cleared.
                context.Fractionation = null;
            }
        }

        /// <summary>
        /// Full correction counts as available only when the context still reports Full after
        /// revision.
        /// </summary>
        private static void CheckFullCorrectionModeAvailability(ICameraAcqParams acqParams, IFalconECContext context)
        {
            if (context.CorrectionMode != CorrectionMode.Full)
            {
                throw new AcquisitionException($"No dark or gain correction available for {acqParams.CameraDetector.CommercialName}");
            }
        }

        private static void CheckDarkCorrectionModeAvailability(ICameraAcqParams acqParams, IFalconECContext context)
        {
            if (context.CorrectionMode != CorrectionMode.Dark)
            {
                throw new AcquisitionException($"No dark correction available for detector {acqParams.CameraDetector.CommercialName}");
            }
        }
    }
}
