namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Details of an ROI region of interest, particularly the mapping into SVG measurement coordinates.
    /// </summary>
    public interface IRegionOfInterestArea
    {
        /// <summary>
        /// A ROI region of interest in SVG measurement coordinates.
        /// </summary>
        IArea SelectedArea { get; }

        /// <summary>
        /// The ROI name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The ROI sequential id.
        /// </summary>
        int Id { get; }
    }
}
