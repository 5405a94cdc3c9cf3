/*
 * Holds per-pixel mineral counts for a histogram, storing the given sequence itself without
 * copying it.
 */
using System.Collections.Generic;

namespace WelterenMineralModel.Reporting
{
    public class MixedPixelHistogram
    {
        public MixedPixelHistogram(IEnumerable<double> mineralsPerPixel)
        {
            MineralsPerPixel = mineralsPerPixel;
        }

        public IEnumerable<double> MineralsPerPixel { get; private set; }
    }
}
