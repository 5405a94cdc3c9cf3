namespace Maps.AutomationIdentifiers.Maps
{
    /// <summary>
    /// A helper class that contains information about WinFormsAutomationIdentifiers in the Maps UI.
    /// </summary>
    public static class WinformIdentifiers
    {
        /// <summary>
        /// Unlike the other classes, these are literal window titles rather than nameof-built ids.
        /// They are matched against the shown title text, so renaming a member leaves the value
        /// unchanged.
        /// </summary>
        public const string FolderBrowserDialog = "Browse For Folder";
        /// <summary>
        /// The value is the literal title text of the import dialog.
        /// </summary>
        public const string ImportProjectDialog = "Import Project";
    }
}
