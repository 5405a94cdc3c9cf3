/*
 * Combines IDMPEntity over WorkflowModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPWorkflows : IDMPEntity<WorkflowModel>, IDMPVersion
    {
    }
}
