namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Per-tile results from a completed stitch.
    /// </summary>
    public interface IStitchingResult
    {   
        /// <summary>
        /// Get the StitchedTileInfo for the given coordinates into the stitched Layer
        /// </summary>
        /// <param name="row">Row of the stitched layer</param>
        /// <param name="column">Column of the stitched layer</param>
        /// <returns>StitchedTileInforamation for that location. Returns NULL if location is outside of the stitched area</returns>
        IStitchedTileInfo GetStitchedTileInfo(int row, int column);
    }
}
