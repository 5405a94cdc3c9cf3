/*
 * Combines IDMPEntity over ProjectModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPProjects : IDMPEntity<ProjectModel>, IDMPVersion
    {
    }
}
