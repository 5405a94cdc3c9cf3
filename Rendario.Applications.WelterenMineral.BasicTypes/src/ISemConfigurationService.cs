/*
 * Returns the SEM configurations that the service supports.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface ISemConfigurationService
    {  
        IEnumerable<ISemConfiguration> SupportedConfigurations();
    }
}
