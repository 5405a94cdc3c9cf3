/*
 * Combines IDMPEntity over StepModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPSteps : IDMPEntity<StepModel>, IDMPVersion
    {
    }
}
