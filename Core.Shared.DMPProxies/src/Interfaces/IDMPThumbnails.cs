/*
 * Combines IDMPEntity over ThumbnailModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPThumbnails : IDMPEntity<ThumbnailModel>, IDMPVersion
    {
    }
}
