// Stands in for the SDK's image metadata (Rendario.Common.gen.Metadata): the detectors that took part in an
// acquisition, as the simulated server reports them.
using System.Collections.Generic;

namespace Rendario.Common.gen.Metadata
{
    public enum ImagingDetector_DarkGainCorrectionType { NONE, SW_CORRECT, HW_CORRECT }

    public interface IImagingDetector
    {
        string DetectorName { get; }
        ImagingDetector_DarkGainCorrectionType DarkGainCorrectionType { get; set; }
    }

    public interface IMetadata
    {
        IList<object> Detectors { get; }
    }

    public sealed class Metadata : IMetadata
    {
        public IList<object> Detectors { get; } = new List<object>();
    }

    public sealed class ImagingDetector : IImagingDetector
    {
        public string DetectorName { get; set; }
        public ImagingDetector_DarkGainCorrectionType DarkGainCorrectionType { get; set; }
    }
}
