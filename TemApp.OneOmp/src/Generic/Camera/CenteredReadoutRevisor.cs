/*
 * Converts between the binned readout area held in the acquisition parameters and the unbinned
 * region on the camera context. SetReadoutArea forces a square region, centres it on the sensor
 * and ignores the requested offset. GetReadoutArea divides the context's region back by the
 * binning.
 */
using System;
using System.Drawing;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;

namespace TemApp.OneOmp.Generic.Camera
{
    /// <summary>
    /// A non-generic form bound to the base ICameraAcqParams and ICameraContext types.
    /// </summary>
    public class CenteredReadoutRevisor : CenteredReadoutRevisor<ICameraAcqParams, ICameraContext> { }

    public class CenteredReadoutRevisor<TCameraAcqParams, TCameraContext> : Revisor<TCameraAcqParams, TCameraContext> 
        where TCameraAcqParams : class, ICameraAcqParams 
        where TCameraContext : class, ICameraContext
    {
        protected override void SetReadoutArea(TCameraAcqParams acqParams, TCameraContext context)
        {
            var xbinning = (int)acqParams.Readout.Binning.X;
            var ybinning = (int)acqParams.Readout.Binning.Y;

            var width = acqParams.Readout.Area.Width;
            if (acqParams.Readout.Area.Width != acqParams.Readout.Area.Height)
            {
                Log.Developer2.Information(nameof(SetReadoutArea), $"Acquisition Width {acqParams.Readout.Area.Width} and Height {acqParams.Readout.Area.Height} are not same.");
                // A non-square request takes its larger side, so 1024x2048 becomes a 2048x2048
                // square.
                width = Math.Max(acqParams.Readout.Area.Width, acqParams.Readout.Area.Height);
                Log.Developer2.Information(nameof(SetReadoutArea), $"Setting both Height and Width to {width}.");
            }

            // Example: a 4096x4096 maximum, width 1024 and binning 2 give an offset of
            // (4096-2048)/2 = 1024 and a 2048x2048 region at 1024,1024. Integer division truncates
            // an odd remainder.
            var xOffset = (context.MaximumReadOutArea.Width - (width * xbinning)) / 2;
            var yOffset = (context.MaximumReadOutArea.Height - (width * ybinning)) / 2;

            context.ReadoutArea = new Rectangle(xOffset, yOffset, xbinning * width, ybinning * width);
        }

        protected override void GetReadoutArea(TCameraAcqParams acqParams, TCameraContext context)
        {
            // Reversing the example, region 1024,1024,2048,2048 with binning 2 gives
            // 512,512,1024,1024. The casts to int truncate any fraction.
            var height = (context.ReadoutArea.Bottom - context.ReadoutArea.Top) / context.PixelBinning.Y;
            var width = (context.ReadoutArea.Right - context.ReadoutArea.Left) / context.PixelBinning.X;

            acqParams.Readout.Area = new Rectangle((int)(context.ReadoutArea.Left / context.PixelBinning.X), (int)(context.ReadoutArea.Top / context.PixelBinning.Y), (int)width, (int)height);
        }
    }
}
