using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Controls
{
    /// <summary>
    /// Interface for Plugins providing a tab in the Settings Window
    /// </summary>
    public interface ISettingsTabControl : IControl, IPluginDescriptor
    {
        /// <summary>
        /// Text shown on the tab in the Settings Window.
        /// </summary>
        string Header { get; }
        /// <summary>
        /// Whether the current input may be applied; kept apart from IsDirty because modified data
        /// can still be invalid.
        /// </summary>
        bool IsValid { get; }
        /// <summary>
        /// Has the data been modified and was not applied?
        /// </summary>
        bool IsDirty { get; }

        /// <summary>
        /// Raised when the settings shown by the tab change, so the host can re-read IsValid and
        /// IsDirty.
        /// </summary>
        event EventHandler AreSettingsChanged;
        

        /// <summary>
        /// Applies pending changes and returns one result per applied item. An empty list means
        /// there was nothing to report.
        /// </summary>
        IList<ApplySettingsResult> Apply();
        /// <summary>
        /// Loads settings from an external source into the tab.
        /// </summary>
        void ImportSettings();
        /// <summary>
        /// Reloads the displayed values from the stored settings, dropping unapplied edits.
        /// </summary>
        void RefreshSettings();
    }
}
