using System.Collections.Generic;
using System.Threading;

namespace ImageProcessing
{
    /// <summary>
    /// Splits one particle into the particles it is made of.
    /// </summary>
    public interface IDeagg
    {
        IList<ProcessingParticle> Deagglomerate(ProcessingParticle inputImage, int eDeaggAmount, int tDeaggPercent,
                                                CancellationToken cancellationToken = default, bool produceTestingResults = false);
    }
}
