namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Outcome of looking up a TileSet or AnalysisGroup in a data folder.
    /// </summary>
    public enum ProjectSearchResult
    {
        /// <summary>
        /// Only ProjectFound means the lookup succeeded; every other value names a reason the
        /// measurement cannot be used, and the out parameters of GetProjectInfo should not be
        /// relied on then.
        /// </summary>
        ProjectFound,
        NoTilesetDetails,
        ProjectNotSupported,
        ProjectContainsCorruptData,
        ProjectContainsOldVersionDataIncompatibleWithCurrentVersion,
        ProjectIsMissingSvgData,
    }
}
