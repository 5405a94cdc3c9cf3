using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Builds and parses tile image file names from row, column, plane, channel and time frame.
    /// GetTileFilename and SplitTileFilename must use the same format, or split names will not
    /// match. Keep one extension for all tiles so the same codec loads them all.
    /// </summary>
    public interface IImageNameGenerator
    {
        /// <summary>
        /// Builds an image file name for an image consisting of tile and position information with a special file extension.
        /// Take care to keep the file extension as unified as possible to warrant using the right codecs during image loading and saving. 
        /// </summary>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <param name="extension">The file extension to use.</param>
        /// <returns></returns>
        string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string extension);

        /// <summary>
        /// Builds an image file name for an image consisting of tile and position information with a special file extension.
        /// Take care to keep the file extension as unified as possible to warrant using the right codecs during image loading and saving. 
        /// </summary>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <param name="pluginInfo">The info of the plugin that provided this tile.</param>
        /// <param name="extension">The file extension to use.</param>
        /// <returns></returns>
        string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string pluginInfo, string extension);

        /// <summary>
        /// Splits a tile filename into its parts.
        /// </summary>
        /// <param name="filename">The filename to split.</param>
        /// <param name="rawFilename">The updated filename.</param>
        /// <param name="pluginInfo">The plugin info.</param>
        /// <param name="extension">The updated extension.</param>
        void SplitTileFilename(string filename, out string rawFilename, out string pluginInfo, out string extension);


        /// <summary>
        /// Gets the image file path of an image in the current MAPS project.
        /// </summary>
        /// <param name="imageLayerGuid">The guid of the image layer in this MAPS project that points to the image.</param>
        /// <returns>The path to the image file for a plugin, not the cached path.</returns>
        string GetImagePath(Guid imageLayerGuid);



        /// <summary>
        /// Full path of a tile file for one channel. There is no plane or time frame argument here,
        /// unlike GetTileFilename.
        /// </summary>
        string GetTileFilePath(Guid tileLayerGuid, int row, int col, int channel);
    }
}
