/*
 * Combines IDMPEntity over GridModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPGrids : IDMPEntity<GridModel>, IDMPVersion
    {
    }
}
