/*
 * Holds the automation id strings for the analytics plugin's context menu, selection control and
 * settings control. Each value is "Analytics" + "AnalyticsControlsIdentifiers" + the field name,
 * so SelectionRadioButton holds "AnalyticsAnalyticsControlsIdentifiersSelectionRadioButton".
 */
namespace Maps.AutomationIdentifiers.Plugins.Analytics
{
    public  static class AnalyticsControlsIdentifiers
    {
        public const string ContextMenuControl = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(ContextMenuControl);
        public const string OpenAnalyticsDataFolderMenuItem = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(OpenAnalyticsDataFolderMenuItem);

        //SelectionControl
        public const string SelectionControl = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(SelectionControl);
        public const string SelectionRadioButton = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(SelectionRadioButton);

        // AnalyticsSettingsControl
        public const string AnalyticsSettingsControl = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(AnalyticsSettingsControl);
        /// <summary>
        /// The settings fields follow the same pattern, e.g.
        /// "AnalyticsAnalyticsControlsIdentifiersDefaultAdditiveOpacitySlider".
        /// </summary>
        public const string SelectedDetectorProviderComboBox = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(SelectedDetectorProviderComboBox);
        public const string DefaultAdditiveOpacitySlider = nameof(Analytics) + nameof(AnalyticsControlsIdentifiers) + nameof(DefaultAdditiveOpacitySlider);
    }
}
