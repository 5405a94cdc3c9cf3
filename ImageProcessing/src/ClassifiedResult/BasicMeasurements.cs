namespace ClassifiedResult.BasicMeasurements
{
    /// <summary>
    /// The pixel measures taken when a fragment is found.
    /// </summary>
    public interface IBasicMeasurements
    {
        /// <summary>
        /// Pixels inside the outer contour, pores included.
        /// </summary>
        int PixelCountIncludingInternalPorosity { get; }

        /// <summary>
        /// Area enclosed by the outer contour.
        /// </summary>
        double GreensCount { get; }
    }
}
