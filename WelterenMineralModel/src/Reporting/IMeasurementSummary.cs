using System.Collections.Generic;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Providing a descriptive string and a collection of key-value pairs with details of a TileSet.
    /// </summary>
    public interface IMeasurementSummary
    {
        string TileSetName { get; }

        /// <summary>
        /// Ordered label and value pairs describing the TileSet; order is kept for display.
        /// </summary>
        IReadOnlyList<KeyValuePair<string, object>> Details { get; }
    }
}
