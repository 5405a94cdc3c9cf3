/*
 * Settings for one Gatan offload job: source and target names, image type, offload action, and
 * whether to skip the file.
 */
using CameraOffloadService.Interfaces.CameraOffloadJob;

namespace Omp.Shared.DMP
{
    public class OffloadJobParams
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public AcquisitionImageType AcquisitionImageType { get; set; }
        public bool SkipFile { get; set; }
        public CameraOffloadJobAction OffloadAction { get; set; }
    }
}
