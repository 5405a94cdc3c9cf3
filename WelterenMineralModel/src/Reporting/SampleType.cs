namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Kind of sample a tile set measured; stored by name in TileSets.SampleType.
    /// Mineral samples test porosity against the convex hull only, analytical ones also against the perimeter.
    /// </summary>
    public enum SampleType
    {
        Mineral,
        Analytical
    }
}
