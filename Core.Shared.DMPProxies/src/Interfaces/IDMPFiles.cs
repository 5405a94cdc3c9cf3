/*
 * Combines IDMPEntity over FileModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPFiles : IDMPEntity<FileModel>, IDMPVersion
    {
    }
}
