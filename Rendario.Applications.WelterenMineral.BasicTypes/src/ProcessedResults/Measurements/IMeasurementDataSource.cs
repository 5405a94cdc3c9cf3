/*
 * Describes one measurement's folders, identifiers and tileset, with Initialize as a separate
 * call.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements
{
    public interface IMeasurementDataSource
    {
        string DataFolder { get; }
        string Id { get; }
        string Title { get; }
        string DebugId { get; }
        /// <summary>
        /// Guid is a method, unlike the similar TileSetId property.
        /// </summary>
        Guid Guid();
        string ProcessedFolderOverride { get; }
        string DisplayName { get; }
        string GetProcessedFolderPrefix();
        string XRayFile { get; }
        Guid TileSetId { get; }
        string TileSetName { get; }
        void Initialize();
    }
}
