using System.Drawing;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using TemApp.OneOmp.Generic.Camera;

namespace TemApp.OneOmp.Generic.Ceta
{
    public class CetaRevisor : CenteredReadoutRevisor<ICetaAcqParams, ICetaCameraContext>
    {

        #region [Revisor]

        /// <summary>
        /// Gets the parameters from the context.
        /// </summary>
        /// <param name="acqParams">Acquisition parameters.</param>
        /// <param name="context">Camera context.</param>
        protected override void GetParametersFromContext(ICetaAcqParams acqParams, ICetaCameraContext context)
        {
            base.GetParametersFromContext(acqParams, context);

            GetSubFramesFromContext(acqParams, context);
            GetCloseShutterOptionFromContext(acqParams, context);
        }

        /// <summary>
        /// Sets the parameters to context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The context. </param>
        /// <param name="continuousAcquisition">Whether the acquisition is continuous.</param>
        protected override void SetParametersToContext(ICetaAcqParams acqParams, ICetaCameraContext context, bool continuousAcquisition)
        {
            base.SetParametersToContext(acqParams, context, continuousAcquisition);
            if (!continuousAcquisition)
            {
                // Pixel skipping is reset to none for single acquisitions only; continuous
                // acquisitions keep whatever the base revisor set.
                context.PixelSkipping = new Size { Width = 0, Height = 0 };
            }
            SetSubFramesOnContext(acqParams, context);
            SetCloseShutterOptionOnContext(acqParams, context);
            // Noise reduction maps directly to correlated double sampling.
            context.CorrelatedDoubleSampling = acqParams.NoiseReduction;
        }
        #endregion

        #region [Protected Methods]

        /// <summary>
        /// Sets the sub frames on context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The context.</param>
        protected virtual void SetSubFramesOnContext(ICetaAcqParams acqParams, ICetaCameraContext context)
        {
            context.NumberOfCombinedSubFrames = acqParams.FramesSummed;
        }
        /// <summary>
        /// Sets the close shutter option on context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The context.</param>
        protected virtual void SetCloseShutterOptionOnContext(ICetaAcqParams acqParams, ICetaCameraContext context)
        {
            // Rolling shutter and closing the shutter during readout are opposites; the getter
            // inverts back, so a round trip keeps the value.
            context.CloseShutterDuringReadout = !acqParams.RollingShutter;
        }
        /// <summary>
        /// Gets the sub frames from context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The context.</param>
        protected virtual void GetSubFramesFromContext(ICetaAcqParams acqParams, ICetaCameraContext context)
        {
            acqParams.FramesSummed = context.NumberOfCombinedSubFrames;
        }
        /// <summary>
        /// Gets the close shutter option from context.
        /// </summary>
        /// <param name="acqParams">The acq params.</param>
        /// <param name="context">The context.</param>
        protected virtual void GetCloseShutterOptionFromContext(ICetaAcqParams acqParams, ICetaCameraContext context)
        {
            acqParams.RollingShutter = !context.CloseShutterDuringReadout;
        }

        #endregion
    }
}
