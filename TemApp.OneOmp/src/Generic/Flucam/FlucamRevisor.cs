/*
 * Copies FluCam acquisition parameters into a FluCam camera context by extending the generic
 * revisor. SetParametersToContext first mirrors the FluCam binning and exposure values into the
 * shared Readout and Exposure settings before the base step runs. It then maps the correction mode
 * and applies the gain. SetExposureSettings chooses between the base exposure path and HDR
 * exposure, depending on the dual-exposure flag.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;

using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Interfaces;


namespace TemApp.OneOmp.Generic.Flucam
{
    public class FlucamRevisor : Revisor<IFlucamAcqParams, IFlucamCameraContext>
    {
        [ExcludeFromCodeCoverage(Justification = "Auto properties")]
        private IIomFlucamCameraDetector IomFlucamCameraDetector { get; }

        /// <summary>
        /// Translates FluCam correction modes to the camera's modes; bias correction alone maps to
        /// NoCorrection. A mode not listed here throws KeyNotFoundException in
        /// SetParametersToContext.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Auto properties")]
        private IDictionary<FlucamCorrectionMode, CorrectionMode> CorrectionMap { get; } = new Dictionary<FlucamCorrectionMode, CorrectionMode>
        {
            {FlucamCorrectionMode.NoCorrection, CorrectionMode.NoCorrection},
            {FlucamCorrectionMode.BiasCorrection, CorrectionMode.NoCorrection},
            {FlucamCorrectionMode.GainCorrection, CorrectionMode.ColumnByColumn},
            {FlucamCorrectionMode.BiasGainCorrection, CorrectionMode.Both}
        };

        #region Constructor

        public FlucamRevisor(IIomFlucamCameraDetector iomFlucamCameraDetector)
        {
            IomFlucamCameraDetector = iomFlucamCameraDetector.ThrowWhenNull(nameof(iomFlucamCameraDetector));
        }

        #endregion

        protected override void SetParametersToContext(IFlucamAcqParams acqParams, IFlucamCameraContext context, bool continuousAcquisition)
        {
            // These values are copied before the base call, so Readout and Exposure already carry
            // the FluCam values when it runs.
            acqParams.Readout.Binning = acqParams.Binning;
            acqParams.Exposure.ExposureTime = acqParams.ExposureTime;

            base.SetParametersToContext(acqParams, context, continuousAcquisition);
            context.CorrectionMode = CorrectionMap[acqParams.CorrectionMode];
            // A gain of zero keeps the context's current gain. For example, Gain 0.0 leaves it
            // unchanged, while Gain 2.5 sets it to 2.5.
            if (Math.Abs(acqParams.Gain) > 0.0)
                context.Gain = acqParams.Gain;
            Log.Developer2.Information($"SetParametersToContext Binning {context.PixelBinning.Y} Gain {context.Gain} " +
                                       $"ReadoutArea Top {context.ReadoutArea.Top} " +
                                       $"Bottom {context.ReadoutArea.Bottom} " +
                                       $"Left {context.ReadoutArea.Left} " +
                                       $"Right {context.ReadoutArea.Right}");
        }

        protected override void SetExposureSettings(IFlucamAcqParams acqParams, IFlucamCameraContext context)
        {
            // Parameters bound to any other detector type leave the exposure untouched.
            if (!(acqParams.CameraDetector is IFluCamCameraDetector))
            {
                Log.Developer2.Information("Camera type is not correct, not going to set exposure.");
                return;
            }

            if (!acqParams.DualExposure)
                base.SetExposureSettings(acqParams, context);
            else
            {
                // With dual exposure on, HDR settings are enabled and only the first exposure time
                // is written. ExposureTime2nd and DualExposureCorrection are not read here.
                context.EnableHDRExposureSettings();
                context.ExposureTime = acqParams.ExposureTime;
                Log.Developer2.Information($"Dual Exposure {context.ExposureTime}");
            }
        }
    }
}
