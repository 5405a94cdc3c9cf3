/*
 * Camera detector that uses a centered-readout revisor and converts any image that is not unsigned
 * 8- or 16-bit into unsigned 16-bit. A single acquisition's image is replaced by a recoded copy.
 * In live view, when the first image needs recoding, the caller gets a separate 16-bit image that
 * is refreshed on every ImageUpdate of the camera's image by cloning, recoding and copying the
 * pixels. The three fields carry this live-view state from start through updates to stop.
 */
using System.Drawing;
using System.Runtime.InteropServices;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Imaging;

using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    public class OneViewCameraDetector : GenericCameraDetector
    {
        /// <summary>
        /// Instance of IRevisor used internally
        /// </summary>
        protected override IRevisor<ICameraAcqParams, ICameraContext> Revisor { get; } = new CenteredReadoutRevisor();

        private RawImage liveImage;
        private RawImage recodedLiveImage;
        /// <summary>
        /// Set at start; tells StopContinuousAcquisition whether to unhook the update handler and
        /// dispose liveImage.
        /// </summary>
        private bool recodingNeededForLiveView;

        public OneViewCameraDetector(IDisposeStack disposeStack, IInstrument instrument, IIomCameraDetector iomCameraDetector) : base(disposeStack, instrument, iomCameraDetector)
        {
        }

        protected override RawImage StartContinuousAcquisition(ICameraAcqParams acqParams, long integrationCount)
        {
            liveImage = base.StartContinuousAcquisition(acqParams, integrationCount);
            // Cleared first so that a session without recoding neither unhooks nor disposes at
            // stop.
            recodingNeededForLiveView = false;

            if (liveImage == null || !IsRecodingNeeded(liveImage))
            {
                return liveImage;
            }

            recodingNeededForLiveView = true;

            recodedLiveImage = new RawImage(new Size(liveImage.Descriptor.Width, liveImage.Descriptor.Height), RawImage.Encoding.UNSIGNED, 16, RawImage.Access.WRITE);
            // Subscribed only after recodedLiveImage exists, since the handler writes into it.
            liveImage.ImageUpdate += OnLiveImageUpdate;

            return recodedLiveImage;
        }

        protected override void StopContinuousAcquisition()
        {
            if (recodingNeededForLiveView)
            {
                // Detached before the base stops acquisition, so no update handler runs against an
                // image about to be disposed.
                liveImage.ImageUpdate -= OnLiveImageUpdate;
            }

            base.StopContinuousAcquisition();

            if (!recodingNeededForLiveView)
            {
                return;
            }

            // Without recoding, liveImage was returned to the caller as is and is not disposed
            // here.
            liveImage?.Dispose();
            liveImage = null;
        }

        private void OnLiveImageUpdate(object sender, RawImage.ImageUpdateEventArgs e)
        {
            // RecodeImage overwrites its input, so a clone is recoded to leave the camera's image
            // intact; the result goes into the existing recodedLiveImage so the caller's object
            // stays the same.
            using (var clone = CloneImage(liveImage))
            using (var recodedClone = RecodeImage(clone))
            {
                CopyImageData(recodedClone, recodedLiveImage);
            }
        }

        protected override RawImageResult AcquireImage(ICameraAcqParams acqParams)
        {
            var result = base.AcquireImage(acqParams);
            if (result.RawImage == null || !IsRecodingNeeded(result.RawImage))
            {
                return result;
            }

            var recodedImage = RecodeImage(result.RawImage);
            result.RawImage?.Dispose();
            result.RawImage = recodedImage;
            return result;
        }

        private RawImage RecodeImage(RawImage image)
        {
            image.ThrowWhenNull(nameof(image));

            // Works in place on image: adds 0.5 to each pixel, squashes values above the 16-bit
            // range, thresholds with 0 and ushort.MaxValue as bounds, then casts into a new
            // unsigned 16-bit image.
            using (RIPL ripl = new RIPL())
            {
                ripl.Basic.Add(image, 0.5, image);
                SquashFloatImage(ripl, image);
                ripl.Basic.Threshold(image, 0, 0, ushort.MaxValue, ushort.MaxValue, image);
                var newImage = new RawImage(new RawImage.DescriptorData(image.Descriptor.Width, image.Descriptor.Height, 16, RawImage.Encoding.UNSIGNED), RawImage.Access.WRITE);
                ripl.Conversions.Cast(newImage, image);
                return newImage;
            }
        }

        private void SquashFloatImage(RIPL ripl, RawImage image)
        {
            image.ThrowWhenNull(nameof(image));

            var maxValue = ripl.Statistics.Maximum(image);

            if (maxValue <= ushort.MaxValue)
            {
                return;
            }

            // A 3x3 median finds the maximum without single-pixel outliers; only if that still
            // exceeds 65535 is the whole image scaled, e.g. a median maximum of 131070 gives a
            // factor of 0.5.
            using (var medianImage = ripl.Filters.Median(image, new Size(3, 3)))
            {
                var newMaxValue = ripl.Statistics.Maximum(medianImage);
                if (newMaxValue > ushort.MaxValue)
                {
                    ripl.Basic.Multiply(image, (double)ushort.MaxValue / newMaxValue, image);
                }
            }
        }

        private void CopyImageData(RawImage source, RawImage target)
        {
            int strideY = source.Descriptor.StrideY;
            int height = source.Descriptor.Height;

            using (var sourceAccessor = source.GetReadAccess<ushort>())
            using (var copyAccessor = target.GetWriteAccess<ushort>())
            {
                // Copies strideY times height bytes through a managed buffer, so the target must
                // share the source's stride and height; e.g. a 4096-byte stride and 2048 rows move
                // 8 MiB on every update.
                var bytes = new byte[strideY * height];
                Marshal.Copy(sourceAccessor.Ptr(0), bytes, 0, bytes.Length);
                Marshal.Copy(bytes, 0, copyAccessor.Ptr(0), bytes.Length);
                copyAccessor.Invalidate();
            }
        }

        private RawImage CloneImage(RawImage image)
        {
            var width = image.Descriptor.Size.Width;
            var height = image.Descriptor.Size.Height;

            using (RIPL ripl = new RIPL())
            {
                return ripl.Conversions.Copy(image, new Rectangle(0, 0, width, height));
            }
        }

        private bool IsRecodingNeeded(RawImage image)
        {
            // && binds tighter than ||, so this is true for any non-unsigned encoding and for
            // unsigned images other than 8 or 16 bits, e.g. unsigned 32-bit.
            return image.Descriptor.Encoding != RawImage.Encoding.UNSIGNED || image.Descriptor.Bits != 8 && image.Descriptor.Bits != 16;
        }
    }
}
