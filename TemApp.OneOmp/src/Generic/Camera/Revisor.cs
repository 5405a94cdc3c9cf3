/*
 * Moves acquisition parameters into a camera context and reads the revised values back. Setting
 * writes acquisition mode, internal correction, binning, readout area and exposure time; the
 * context's Revise then adjusts them, and CheckSetParameters, empty here, lets subclasses inspect
 * the result. ReviseParameters runs that step and then copies binning, readout size and exposure
 * back into the parameters, so callers see what the context settled on. The non-generic Revisor
 * fixes the type arguments to the plain interfaces.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;

using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Base;

namespace TemApp.OneOmp.Generic.Camera
{
    public class Revisor : Revisor<ICameraAcqParams, ICameraContext>
    {
    }

    public class Revisor<TCameraAcqParams, TCameraContext> : RevisorBase<TCameraAcqParams, TCameraContext> where TCameraAcqParams : class, ICameraAcqParams
                                                                                                           where TCameraContext : class, ICameraContext
    {
        protected virtual void GetParametersFromContext(TCameraAcqParams acqParams, TCameraContext context)
        {
            GetBinning(acqParams, context);
            GetReadoutArea(acqParams, context);
            GetExposureSettings(acqParams, context);
        }

        protected virtual void SetParametersToContext(TCameraAcqParams acqParams, TCameraContext context, bool continuousAcquisition)
        {
            // Correction is always set to internal; acquisition mode follows the
            // continuousAcquisition flag.
            context.AcquisitionMode = continuousAcquisition ? CameraAcquisitionMode.CONTINUOUS : CameraAcquisitionMode.SINGLE;
            context.CorrectionMode = CorrectionMode.INTERNAL;

            SetBinning(acqParams, context);
            SetReadoutArea(acqParams, context);
            SetExposureSettings(acqParams, context);
        }

        protected virtual void CheckSetParameters(TCameraAcqParams acqParams, TCameraContext context)
        {
        }

        protected virtual void GetReadoutArea(TCameraAcqParams acqParams, TCameraContext context)
        {
            var readoutArea = acqParams.Readout.Area;
            // Converts the context's sensor-pixel rectangle to binned size: a context width of
            // 4096 with X binning 2 gives 2048; left and top are not read back.
            readoutArea.Height = (int)((context.ReadoutArea.Bottom - context.ReadoutArea.Top) / context.PixelBinning.Y);
            readoutArea.Width = (int)((context.ReadoutArea.Right - context.ReadoutArea.Left) / context.PixelBinning.X);
        }

        protected virtual void SetReadoutArea(TCameraAcqParams acqParams, TCameraContext context)
        {
            // A null Readout leaves the context's readout area unchanged here.
            if (acqParams.Readout == null)
            {
                return;
            }

            var xBinning = acqParams.Readout.Binning.X;
            var yBinning = acqParams.Readout.Binning.Y;

            // Scales the binned area up to sensor pixels: left 100 and width 512 with X binning 2
            // become 200 and 1024.
            context.ReadoutArea = new System.Drawing.Rectangle(
                (int)(xBinning * acqParams.Readout.Area.Left),
                (int)(yBinning * acqParams.Readout.Area.Top),
                (int)(xBinning * acqParams.Readout.Area.Width),
                (int)(yBinning * acqParams.Readout.Area.Height));
        }

        protected virtual void SetExposureSettings(TCameraAcqParams acqParams, TCameraContext context)
        {
            context.ExposureTime = acqParams.Exposure.ExposureTime;
        }

        /// <summary>
        /// Order matters: parameters are written, the context revises them, and only then does
        /// CheckSetParameters see the revised context.
        /// </summary>
        protected override void SetParametersAndReviseContextForSingleAcquisition(TCameraAcqParams acqParameters, TCameraContext context)
        {
            acqParameters.ThrowWhenNull(nameof(acqParameters));
            context.ThrowWhenNull(nameof(context));

            SetParametersToContext(acqParameters, context, false);
            context.Revise();
            CheckSetParameters(acqParameters, context);
        }

        protected override void SetParametersAndReviseContextForContinuousAcquisition(TCameraAcqParams acqParameters, TCameraContext context)
        {
            acqParameters.ThrowWhenNull(nameof(acqParameters));
            context.ThrowWhenNull(nameof(context));

            SetParametersToContext(acqParameters, context, true);
            context.Revise();
            CheckSetParameters(acqParameters, context);
        }

        protected override void ReviseParameters(TCameraAcqParams acqParameters, TCameraContext context, bool isContinuousAcquisition)
        {
            acqParameters.ThrowWhenNull(nameof(acqParameters));
            context.ThrowWhenNull(nameof(context));

            if (isContinuousAcquisition)
            {
                SetParametersAndReviseContextForContinuousAcquisition(acqParameters, context);
            }
            else
            {
                SetParametersAndReviseContextForSingleAcquisition(acqParameters, context);
            }

            // Read back after revision, so acqParameters end up holding the context's adjusted
            // binning, readout size and exposure.
            GetParametersFromContext(acqParameters, context);
        }

        /// <summary>
        /// These helpers are private and static, so subclasses can skip them only by overriding the
        /// virtual methods that call them.
        /// </summary>
        private static void SetBinning(ICameraAcqParams acqParams, ICameraContext context)
        {
            context.PixelBinning = new Resolution(acqParams.Readout.Binning.X, acqParams.Readout.Binning.Y);
        }

        private static void GetExposureSettings(ICameraAcqParams acqParams, ICameraContext context)
        {
            acqParams.Exposure.ExposureTime = context.ExposureTime;
        }

        private static void GetBinning(ICameraAcqParams acqParams, ICameraContext context)
        {
            acqParams.Readout.Binning.X = (long)context.PixelBinning.X;
            acqParams.Readout.Binning.Y = (long)context.PixelBinning.Y;
        }
    }
}
