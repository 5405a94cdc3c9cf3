namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// A snapshot of what the progress display shows.
    /// </summary>
    public interface IProgressState
    {
        string StatusMessage { get; }

        /// <summary>
        /// False when only status text is shown and no progress value is available.
        /// </summary>
        bool ProgressAvailable { get; }

        /// <summary>
        /// Gets the state update text.
        /// </summary>
        string UpdateText { get; }

        /// <summary>
        /// Updates the status message.
        /// </summary>
        /// <param name="suffix">The suffix.</param>
        void UpdateStatusMessage(string suffix);
    }
}
