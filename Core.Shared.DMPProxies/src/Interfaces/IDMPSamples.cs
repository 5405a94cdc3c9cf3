/*
 * Combines IDMPEntity over SampleModel with IDMPVersion into one interface.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using Core.Shared.DMPProxies.Models;

    public interface IDMPSamples : IDMPEntity<SampleModel>, IDMPVersion
    {
    }
}
