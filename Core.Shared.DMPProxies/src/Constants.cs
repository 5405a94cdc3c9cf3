/*
 * Shared service-name strings; the import name keys the offload proxy's version report.
 */
namespace Core.Shared.DMPProxies
{
    public static class Constants
    {
        public static string DMPEntityService { get; } = "DMPEntityService";

        public static string DMPImportService { get; } = "DMPImportService";
    }
}
