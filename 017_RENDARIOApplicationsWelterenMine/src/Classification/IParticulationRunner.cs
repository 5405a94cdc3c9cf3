using System.Collections.Generic;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// Splits the data into particles in the background.
    /// </summary>
    public interface IParticulationRunner
    {
        /// <summary>
        /// Pixels are separated into particles using the BSE threshold.
        /// </summary>
        Task<IList<Particle>> Run(string datadirectory, System.Guid tilesetGuid, double bseThresdhold, IProgressDisplay progressDisplay);
        Task CancelAsync();
    }
}
