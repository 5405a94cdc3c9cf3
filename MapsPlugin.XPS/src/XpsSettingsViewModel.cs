/*
 * Connects XpsSettings to a settings page: ImportSettings copies Enabled into XpsIsEnabled, user
 * edits mark the page dirty, and Apply writes the value back. Apply reports NeedsRestart only when
 * the stored value actually changes. Every assignment to IsDirty raises AreSettingsChanged.
 */
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using MapsPlugin.XPS.Manager;

namespace MapsPlugin.XPS.ViewModels
{
    public class XpsSettingsViewModel : ViewModelBase, ISettings
    {
        private readonly XpsSettings xpsSettings;
        private bool xpsIsEnabled;
        private bool isDirty;

        public XpsSettingsViewModel(XpsSettings xpsSettings)
        {
            this.xpsSettings = xpsSettings;
        }

        #region ISettings Implementation

        public bool IsValid => true;

        public ApplySettingsResult Apply()
        {
            var result = ApplySettingsResult.None;

            // For example, stored false and UI true gives NeedsRestart; a second Apply then finds
            // the values equal and returns None.
            if (xpsSettings.Enabled != XpsIsEnabled)
            {
                result = ApplySettingsResult.NeedsRestart;
            }

            xpsSettings.Enabled = XpsIsEnabled;

            IsDirty = false;
            return result;
        }

        public void ImportSettings()
        {
            XpsIsEnabled = xpsSettings.Enabled;

            // Setting XpsIsEnabled above may mark the page dirty, so the flag is cleared
            // afterwards and a fresh import counts as unchanged.
            IsDirty = false;
        }

        public void RefreshSettings() { }

        #endregion

        #region Public members

        public bool XpsIsEnabled
        {
            get => xpsIsEnabled;
            set
            {
                if (xpsIsEnabled != value)
                {
                    xpsIsEnabled = value;
                    IsDirty = true;
                    OnPropertyChanged(nameof(XpsIsEnabled));
                }
            }
        }

        #endregion

        public bool IsDirty
        {
            get => isDirty;
            // There is no equality check here, so AreSettingsChanged fires even when the value
            // stays the same.
            private set
            {
                isDirty = value;
                OnAreSettingsChanged();
            }
        }

        public event EventHandler AreSettingsChanged;

        private void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
