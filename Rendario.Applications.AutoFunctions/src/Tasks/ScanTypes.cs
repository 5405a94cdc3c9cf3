// Scan settings the STEM autofunctions hand to the instrument layer (026), which defines their
// interfaces.
using Rendario.Applications.Common.Omp.Interface;

namespace Rendario.SharedObjects
{
    /// <summary>
    /// A scanning (STEM) detector, named as the instrument names it.
    /// </summary>
    public class ScanningDetector : IScanningDetector
    {
        public string Name { get; set; }

        public string CommercialName => Name;

        public Detector Id { get; set; }

        public DetectorType Type => DetectorType.Stem;
    }
}

namespace Rendario.Applications.Common.Types
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// The value in micro units, e.g. 2e-6 s gives 2 µs.
        /// </summary>
        public static double ToMicro(this double value)
        {
            return value * 1e6;
        }
    }
}
