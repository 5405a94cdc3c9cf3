/*
 * Exposes whether importing batch positions from a file is switched on.
 */
namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public interface ITomographyConfiguration
    {
        bool EnableBatchPositionsImport { get; }
    }
}
