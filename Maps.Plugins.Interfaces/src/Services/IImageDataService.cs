using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Common.Pyramid;
using Maps.Common.Various;

using EventArgs = Rendario.Applications.Perseus.Base.Types.EventArgs;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Provides functionality to acquire plugins to store and retrieve images for the specific tile layers.
    /// </summary>
    public interface IImageDataService : IImageNameGenerator
    {
        /// <summary>
        /// Informs the image data service that image acquisition for a tile started.
        /// </summary>
        /// <param name="tileLayerGuid"></param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        void TileStarted(Guid tileLayerGuid, int row, int column);

        /// <summary>
        /// Informs the image data service that image acquisition for a tile finished.
        /// </summary>
        /// <param name="tileLayerGuid"></param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        void TileFinished(Guid tileLayerGuid, int row, int column);

        /// <summary>
        /// Not to be used by plugins. 
        /// 
        /// Adds an image to the image data storage and gives notification.
        /// </summary>
        /// <param name="fullImagePath">The full path to the image to store.</param>
        /// <param name="tileLayerGuid">The guid of the tile layer this image belongs to.</param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeframe">The time frame index.</param>
        /// <param name="pluginInfo">Info of the plugin that provided this tile.</param>
        /// <param name="keepSource">parameter which states whether the source file will be kept after import.</param>
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeframe, string pluginInfo, bool keepSource, double? acquisitionProgress = null);

        /// <summary>
        /// Old version:
        /// Not to be used by plugins. 
        /// 
        /// Adds an image to the image data storage and gives notification.
        /// </summary>
        /// <param name="fullImagePath">The full path to the image to store.</param>
        /// <param name="tileLayerGuid">The guid of the tile layer this image belongs to.</param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <param name="pluginInfo">Info of the plugin that provided this tile.</param>
        /// <param name="minPixel">The actual minimum pixel value.</param>
        /// <param name="maxPixel">The actual maximum pixel value.</param>
        /// <param name="keepSource">parameter which states whether the source file will be kept after import.</param>
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, double? acquisitionProgress = null);

        /// <summary>
        /// Do not call. Part of the interface for supplying a subrect in a source image.
        /// </summary>
        /// <remarks>
        /// Adds an image to the image data storage and gives notification.
        /// </remarks>
        /// <param name="fullImagePath">The full path to the image to store.</param>
        /// <param name="tileLayerGuid">The guid of the tile layer this image belongs to.</param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeframe">The time frame index.</param>
        /// <param name="pluginInfo">Info of the plugin that provided this tile.</param>
        /// <param name="keepSource">parameter which states whether the source file will be kept after import.</param>
        /// <param name="subRect">The region in the provided image that acquire as a image for the given parameters.</param>
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeframe, string pluginInfo, bool keepSource, Rectangle subRect, double? acquisitionProgress = null);

        /// <summary>
        /// Do not call. Part of the interface for supply a subrect in a source image.
        /// </summary>
        /// <remarks>
        /// Adds an image to the image data storage and gives notification.
        /// </remarks>
        /// <param name="fullImagePath">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="tileLayerGuid">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="row">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="column">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="plane">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="channel">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="timeFrame">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="pluginInfo">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="minPixel">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="maxPixel">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="keepSource">see <see cref="TileAcquired(string,System.Guid,int,int,int,int,int,string,ushort?,ushort?,bool, System.Nullable{System.Double})"/></param>
        /// <param name="subRect">The region in the provided image that acquire as a image for the given parameters.</param>
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, Rectangle subRect, double? acquisitionProgress = null);

        /// <summary>
        /// Determines whether the image data service contains an image matching the tile and position params.
        /// </summary>
        /// <param name="tileLayerGuid">The guid of the tile layer the image belongs to.</param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <returns>True if an image exists in the image data service, false otherwise.</returns>
        bool HasTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame);

        /// <summary>
        /// Determines whether the image data service contains an image matching the tile and position params.
        /// </summary>
        /// <param name="tile">The tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <returns>True if an image exists in the image data service, false otherwise.</returns>
        bool HasTileImage(ITile tile, int plane, int channel, int timeFrame);

        /// <summary>
        /// Gets the stored image for a specific tile.
        /// </summary>
        /// <param name="tileLayerGuid">The guid of the tile layer the image belongs to.</param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <returns>The <see cref="BitmapSource"/> of the stored image.</returns>
        BitmapSource GetTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame);

        /// <summary>
        /// Gets the stored image for a specific tile as stream.
        /// </summary>
        /// <param name="tileLayerGuid">The guid of the tile layer the image belongs to.</param>
        /// <param name="row">The row index of the tile.</param>
        /// <param name="column">The column index of the tile.</param>
        /// <param name="plane">The z plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        /// <returns>The <see cref="BitmapSource"/> of the stored image.</returns>
        Stream GetTileImageStream(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame);

        Stream GetTileImageStream(Guid tileLayerGuid, int row, int column);







        /// <summary>
        /// Starts the asynchronous process of importing the given images as an image layer group into the current MAPS project, 
        /// and adding this group to the back of the top level layer tree. Each file will generate an image layer, and the plane is added as a dummy. Plane work for raw images will start with upcoming versions.
        /// </summary>
        /// <param name="fullRawImagePath">The path and file name of the image to import.</param>
        /// <param name="tileLayerGuid">The guid for the tile layer that this raw image should belong to. The tile layer must already exist in this MAPS project.</param>
        /// <param name="row">The row index for this image.</param>
        /// <param name="column">The column index for this image.</param>
        /// <param name="plane">The Z axis value to import this image to. I.e. the z stack index.</param>
        /// <param name="channel">The channel to import this image to.</param>
        /// <param name="timeFrame">The time frame to import this image to.</param>
        /// <param name="tileLayerPluginInfo">The plugin info to use for the new tile layer. This parameter is required if the tile layer does not already exist (which is most likely the case).</param>
        /// <param name="position">The position that should be set to the image. This is essential to be set correctly with all zstacks for the same Image to use the same position.</param>
        /// <param name="horizontalFieldWidth">The horizontal field width of the associated tiles.</param>
        /// <param name="verticalFieldWidth">The vertical field width of the associated tiles.</param>
        /// <param name="projectPath">The project path the image should be stored to.</param>
        /// <param name="keepSource">Parameter which states whether the source file will be kept after import.</param>
        void AddRawImage(string fullRawImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource);

        /// <summary>
        /// Starts the asynchronous process of copying an navigation image to the project folder and adding it to the layer tree.
        /// </summary>
        /// <param name="fullImagePath">The path and file name of the image to import.</param>
        /// <param name="displayName">The name for the new image layer.</param>
        void AddNavigationImageToProject(string fullImagePath, string displayName);

        /// <summary>
        /// Same as AddNavigationImageToProject(string, string), but also places the image at
        /// position and scales it to horizontalFieldWidth by verticalFieldWidth. The overload
        /// without these values leaves placement to the host. Both overloads start copying and
        /// adding to the tree, so the layer may not exist yet when the call returns.
        /// </summary>
        void AddNavigationImageToProject(string fullImagePath, string displayName, Position position, Length horizontalFieldWidth, Length verticalFieldWidth);

        /// <summary>
        /// Stores the current alignment of navLayer so it can be used again; pairs with
        /// ClearNavigationImageAlignment and NavigationImageAlignmentExists.
        /// </summary>
        void SaveNavigationImageAlignment(ILayer navLayer);

        /// <summary>
        /// Drops the stored alignment; NavigationImageAlignmentExists returns false afterwards.
        /// </summary>
        void ClearNavigationImageAlignment();

        /// <summary>
        /// True when an alignment was saved and not cleared since.
        /// </summary>
        bool NavigationImageAlignmentExists();






        /// <summary>
        /// Adds the snapshot to project.
        /// </summary>
        /// <param name="fullImagePath">The full image path.</param>
        /// <param name="prefixSnapshotLayerName">A name for the layer of this image.</param>
        /// <param name="stagePosition">The world space coordinate of this content. X and Y. Z is not interpreted.</param>
        /// <param name="hfw">The size in x, y and z of this content.</param>
        /// <param name="rotation">The desired rotation of the added image.</param>
        /// <param name="addAsBackground">If true, this will be added to the background layers. The UI might not react on this immediately.</param>
        /// <returns>The bounds this image covers.</returns>
        FovRectangle AddSnapshotToProject(string fullImagePath, string prefixSnapshotLayerName, Position stagePosition, Length hfw, Angle? rotation = null, bool addAsBackground = false);

        /// <summary>
        /// Adds the snapshot to project.
        /// </summary>
        /// <param name="fullImagePath">The full image path.</param>
        /// <param name="groupDescriptor">Describes where to save the layer and what name should be used. Also for the folder structure.</param>
        /// <param name="stagePosition">The world space coordinate of this content. X and Y. Z is not interpreted.</param>
        /// <param name="hfw">The size in x, y and z of this content.</param>
        /// <param name="rotation">The desired rotation of the added image.</param>
        /// <param name="addAsBackground">If true, this will be added to the background layers. The UI might not react on this immediately.</param>
        /// <returns>The bounds this image covers.</returns>
        FovRectangle AddSnapshotToProject(string fullImagePath, ImageGroupDescriptor groupDescriptor, Position stagePosition, Length hfw, Angle? rotation = null, bool addAsBackground = false);

        /// <summary>
        /// You are free to do this, the image is not tested beforehand.
        /// A 'levels.dat' file will be written to the directory of the headerFilePath.
        /// </summary>
        /// <param name="headerFilePath"></param>
        /// <param name="tileLayer">The tilelayer for this pyramid. Must not be null.</param>
        /// <param name="rowIndex"></param>
        /// <param name="columnIndex"></param>
        /// <param name="stagePosition"></param>
        /// <param name="hfw"></param>
        /// <param name="rotation"></param>
        void AddPreviewTileToProject(string fullImagePath, ITileLayer tileLayer, Position stagePosition, Length hfw, Angle? rotation = null);

        /// <summary>
        /// Notifies about a Tile Acquisition being completed.
        /// </summary>
        event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionFinished;

        /// <summary>
        /// Notifies the acquisition of a tile that was forced to be generated to fill in the gap when a tile was missing.
        /// </summary>
        event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionAcquired;


        /// <summary>
        /// Gets the <see cref="ImagePyramid"/> instance for a given layerGuid.
        /// </summary>
        /// <param name="layerGuid">The layer guid.</param>
        /// <returns>The corresponding image pyramid.</returns>
        ImagePyramid GetPyramidForLayer(Guid layerGuid);

        /// <summary>
        /// Builds a pyramid for one channel, z plane and time frame of sourceLayer, so a single
        /// slice can be shown without the others. Tile images are read through the given cache, so
        /// pass the cache used elsewhere for the same layer. Channel, plane and frame are indexes
        /// and must exist in the source layer.
        /// </summary>
        ImagePyramid CreateSingleChannelPyramid(IImageLayer sourceLayer, int channel, int zPlane, int timeFrame, PerseusBitmapCache tileImageProviderCache);

        /// <summary>
        /// Generates a uncompressed bitmap ouf of the pyramid associated with <paramref name="layerGuid"/> and saves it into a image file.
        /// </summary>
        /// <param name="layerGuid">The layer guid associated with this pyramid.</param>
        /// <param name="fileName">The full path and filename.</param>
        /// <param name="desiredSize"> If not null, then it is interpreted as a maximum size. </param>
        /// <param name="desiredFormat">Be aware that only a few formats may be possible to be saved with alpha channel.</param>
        void DrawPyramidToFile(Guid layerGuid, string fileName, Size? desiredSize = null, ImageFormat desiredFormat = null);

        /// <summary>
        /// Generates a compressed BitmapSource out of the pyramid associated with <paramref name="layerGuid"/>.
        /// </summary>
        /// <param name="layerGuid">The layer guid associated with this pyramid.</param>
        /// <param name="maxWidth">The maximum width of the generated BitmapSource.</param>
        /// <returns>A BitmapSource representing the pyramid image.</returns>
        BitmapSource DrawPyramidToImage(Guid layerGuid, int maxWidth);
    }
}
