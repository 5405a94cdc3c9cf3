using Rendario.Applications.Common.Omp.Interface.Interface;
using TemApp.OneOmp.Generic.Camera;

namespace TemApp.OneOmp.Generic.Ceta
{
    /// <summary>
    /// Revisor for Ceta F that adds fractionation and a fixed readout area to the base parameter
    /// exchange with the camera context.
    /// </summary>
    public class CetaFRevisor : Revisor<ICetaFAcqParams, ICetaFCameraContext>
    {
        #region [Revisor]

        /// <summary>
        /// Sets the parameters to context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The camera context.</param>
        /// <param name="continuousAcquisition">Whether the acquisition is continuous.</param>
        protected override void SetParametersToContext(ICetaFAcqParams acqParams, ICetaFCameraContext context, bool continuousAcquisition)
        {
            base.SetParametersToContext(acqParams, context, continuousAcquisition);
            // Fractionation is applied after the base parameters, so it is revised against the
            // readout and exposure already set.
            SetFractionationToContext(acqParams, context);
        }

        /// <summary>
        /// Gets the parameters from context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The context.</param>
        protected override void GetParametersFromContext(ICetaFAcqParams acqParams, ICetaFCameraContext context)
        {
            base.GetParametersFromContext(acqParams, context);
            // Fractionation is copied back even when null, so a fractionation cleared during
            // revision also clears it in acqParams.
            acqParams.FractionationType = context.Fractionation;
        }

        /// <summary>
        /// Sets the Readout To Context.
        /// </summary>
        /// <param name="acqParams">The acqParams.</param>
        /// <param name="context">The context.</param>
        protected override void SetReadoutArea(ICetaFAcqParams acqParams, ICetaFCameraContext context)
        {
            context.FixedReadoutArea = acqParams.Readout.FixedReadoutArea;
        }

        /// <summary>
        /// Gets the Readout From Context.
        /// </summary>
        /// <param name="acqParams">The acqParams.</param>
        /// <param name="context">The context.</param>
        protected override void GetReadoutArea(ICetaFAcqParams acqParams, ICetaFCameraContext context)
        {
            acqParams.Readout.FixedReadoutArea = context.FixedReadoutArea;
        }

        #endregion

        #region [Protected Methods]

        private void SetFractionationToContext(ICetaFAcqParams acqParams, IFractionatingCameraContext context)
        {
            // Fractionation is applied only when intermediate images are requested and a type
            // exists and is enabled; any other combination clears it on the context.
            if (acqParams.Readout.IntermediateImages && acqParams.FractionationType != null && acqParams.FractionationType.Enabled)
            {
                // The type is verified before being assigned, so an invalid fractionation never
                // reaches the context.
                VerifyFractionationType(acqParams.CetaFCameraDetector, acqParams.FractionationType, null);

                context.Fractionation = acqParams.FractionationType;

                // A null storage setting leaves the context's existing storage parameters
                // untouched instead of clearing them.
                if (acqParams.FractionStorageParameters != null)
                {
                    context.FractionStorageParameters = acqParams.FractionStorageParameters;
                }
            }
            else
            {
                context.Fractionation = null;
            }
        }
        #endregion

    }
}
