/*
 * Carries one read-write flag, SimulateAthenaDescriptionBehavior, for dataset proxies.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPDatasetsAdvanced
    {
        bool SimulateAthenaDescriptionBehavior { get; set; }
    }
}
