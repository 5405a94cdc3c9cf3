/*
 * Fetches image metadata from a snapshot filter and, before returning it, rewrites the dark-gain
 * correction type of the detectors other than the named camera. The returned object is the same
 * instance that was changed in place.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Common.Metadata;
using Rendario.Common.gen.Metadata;
using Rendario.Imaging.Pipeline;
using Core.Shared.Utilities.Tasks;

namespace TemApp.OneOmp.IOM4.Extensions
{
    public static class SnapshotFilterExtensions
    {
        public static IMetadata GetCOMMetadata(this SnapshotFilter snapshotFilter, string cameraName)
        {
            IMetadata imagingMetadata = snapshotFilter.GetImageMetadata();

            WorkAroundWrongDarkGainCorrectionType(imagingMetadata, cameraName);

            return imagingMetadata;
        }

        private static void WorkAroundWrongDarkGainCorrectionType(IMetadata metadata, string cameraName)
        {
            foreach (object iomIMetadataDetector in metadata.Detectors)
            {
                if (iomIMetadataDetector is IImagingDetector imagingDetector)
                {
                    // Example: for camera "A", a detector "B" marked SW_CORRECT becomes
                    // HW_CORRECT, while "A" keeps SW_CORRECT and detector entries that are not
                    // IImagingDetector are skipped.
                    if (imagingDetector.DetectorName != cameraName && imagingDetector.DarkGainCorrectionType == ImagingDetector_DarkGainCorrectionType.SW_CORRECT)
                    {
                        imagingDetector.DarkGainCorrectionType = ImagingDetector_DarkGainCorrectionType.HW_CORRECT;
                    }
                }
            }
        }
    }
}
