/*
 * Declares an asynchronous contract for rendering image pyramids of classification results into an
 * images folder, with cancellation.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Classification
{
    public interface IPyramidRenderer
    {
        /// <summary>
        /// Takes a destination context and a context factory, along with the mineral ranges, output
        /// folder, image size and count rate histogram.
        /// </summary>
        Task Render(IXRayDbContext destinationResultsContext, IXRayDbContextFactory xrayDbContextFactory, ICollection<CompositionalRange> allMinerals, string imagesFolder, Size imageSize, Histogram countRateHistogram, CancellationToken token);
    }
}
