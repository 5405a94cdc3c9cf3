/*
 * Adds an awaitable wrapper that runs the quantification service's synchronous Initialise with the
 * given context factory on a thread-pool task.
 */
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    public static class SumSpectrumElementQuantificationServiceExtensions
    {

        public static Task InitializeAsync(this ISumSpectrumElementQuantificationService serviceInstance, IXRayDbContextFactory contextFactory)
        {
            return Task.Run(() => serviceInstance.Initialise(contextFactory));
        }
    }
}
