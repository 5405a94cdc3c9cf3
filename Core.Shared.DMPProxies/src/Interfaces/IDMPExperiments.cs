/*
 * Combines IDMPEntity over ExperimentModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPExperiments : IDMPEntity<ExperimentModel>, IDMPVersion
    {
    }
}
