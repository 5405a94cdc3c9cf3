using WelterenMineralModel.Reporting;

namespace Welteren.Report.Types
{
    /// <summary>
    /// The porosity of a tile set: whether it is searched for, the BSE grey level below which a pixel inside a
    /// particle is a pore, and the kind of sample (which outline a pore must lie in).
    /// </summary>
    public class PorositySettings
    {
        /// <summary>
        /// No porosity is searched for.
        /// </summary>
        public static readonly PorositySettings Disabled = new PorositySettings(false, 0, SampleType.Mineral);

        public PorositySettings(bool enabled, int threshold, SampleType sampleType)
        {
            Enabled = enabled;
            Threshold = threshold;
            SampleType = sampleType;
        }

        public bool Enabled { get; }

        public int Threshold { get; }

        public SampleType SampleType { get; }
    }
}
