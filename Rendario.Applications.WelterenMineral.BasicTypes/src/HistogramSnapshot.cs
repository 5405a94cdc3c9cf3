/*
 * A fixed copy of a histogram. The constructor copies the source's X and Y into new arrays, so
 * later changes to the source are not seen. The read-only lists and GetBin all use that copy.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// An unchanging copy of a histogram's bins and counts.
    /// </summary>
    public class HistogramSnapshot
    {
        private readonly Histogram _copy;

        public HistogramSnapshot(Histogram h)
        {
            _copy = new Histogram(h.X.ToArray(), h.Y.ToArray());
        }

        public IReadOnlyList<float> X => _copy.X;

        public IReadOnlyList<double> Y => _copy.Y;

        public int GetBin(double value) => _copy.GetBin(value);
    }
}
