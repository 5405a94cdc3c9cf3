/*
 * Hands back an entity proxy instance for a requested reference type.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPEntityFactory
    {
        T GetEntity<T>()
            where T : class;
    }
}
