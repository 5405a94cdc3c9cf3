using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// The mode limits what ISelectionService may select; the comment on each member gives its
    /// rule.
    /// </summary>
    public enum SelectionMode
    {
        Default,                // Any layer can be selected, except tile layers can only have a single tile selected
        SingleLayerSelectTiles, // Only a single tile within a single layer can be selected
        FixedTiles,             // Tiles are explicitly added as a group and cannot be individually added or subtracted after the fact
    }

    /// <summary>
    /// Changing SelectionMode raises SelectionModeChanged.
    /// </summary>
    public interface ISelectionModeToggle
    {
        event EventHandler<SelectionEventArgs> SelectionModeChanged;
        SelectionMode SelectionMode { get; set; }
    }
}
