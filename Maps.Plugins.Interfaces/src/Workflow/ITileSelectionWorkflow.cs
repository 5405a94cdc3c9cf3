namespace Maps.Plugins.Interfaces.Workflow
{
    /// <summary>
    /// Combines the public workflow contract with the private one, so an implementation has to
    /// satisfy both before it can run a tile selection.
    /// </summary>
    public interface ITileSelectionWorkflow : IWorkflow, IWorkflowPrivate
    {
        /// <summary>
        /// Starts the tile selection. autofunctionName identifies the current autofunction.
        /// selectedTileList is a reference to the list of tiles data. validateName is a callback for
        /// fail-early verification of the tile selection name.
        /// </summary>
        void StartTileSelection(
            ITileLayer tileLayer,
            string autofunctionName,
            ISelectedTileList selectedTileList,
            System.Func<string, bool> validateName);
    }
}
