/*
 * Holds a histogram snapshot together with the threshold applied to it; Length is the number of X
 * entries.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class ThresholdedHistogram : HistogramSnapshot
    {
        public ThresholdedHistogram(Histogram h, float threshold) : base(h)
        {
            Threshold = threshold;
        }

        public float Threshold { get; }
        public int Length => X.Count;
    }
}
