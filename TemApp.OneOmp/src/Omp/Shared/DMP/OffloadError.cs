/*
 * Mutable record of the latest offload failure, with its acquisition run id and message; Reset
 * clears all three.
 */
namespace Omp.Shared.DMP
{
    public class OffloadError
    {
        public bool Failed { get; set; }
        public string AcquisitionRunId { get; set; }
        public string FailDescription { get; set; }

        public void Reset()
        {
            Failed = false;
            AcquisitionRunId = string.Empty;
            FailDescription = string.Empty;
        }
    }
}
