using System;
using System.Collections.Generic;

using Rendario.Applications.Perseus.Base.Types;

using Maps.Common.Definitions.DataStructures;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Defines actions that can be performed on a project's layer tree elements.
    /// </summary>
    public interface ILayersManagerService
    {
        /// <summary>
        /// Requests immediate deletion of a specific layer.
        /// </summary>
        /// <param name="layer">Specifies the layer to be deleted</param>
        void DeleteLayer(ILayer layer);

        /// <summary>
        /// Requests to move a layer to another group.
        /// </summary>
        /// <param name="layer">The layer to move.</param>
        /// <param name="targetLayerGroup">The group the layer should be moved into.</param>
        /// <param name="newLayerIndex">The new position of the layer.</param>
        void MoveLayer(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = null);

        /// <summary>
        /// Requests to move a layer one position towards the end of the tree.
        /// </summary>
        /// <param name="layer">The layer to move.</param>
        void MoveLayerBack(ILayer layer);

        /// <summary>
        /// Requests to move a layer one position towards the beginning of the tree.
        /// </summary>
        /// <param name="layer">The layer to move.</param>
        void MoveLayerForward(ILayer layer);

        /// <summary>
        /// Asynchronously creates a tile layer with all the preview tiles representing the given image. 
        /// </summary>
        /// <param name="parameters">see TileLayerCreationParameters</param>
        ITileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);

        /// <summary>
        /// Copies tileLayerToCopy under name into targetLayerGroup at position. If newPluginGuid is
        /// given, the copy is bound to that plugin; if it is null, the source's plugin is used.
        /// Returns the new layer.
        /// </summary>
        ITileLayer CopyTileLayer(string name, ILayerGroup targetLayerGroup, Position position, ITileLayer tileLayerToCopy, Guid? newPluginGuid = null);

        /// <summary>
        /// Adds a group layer to the end (back) of a project's tree structure.
        /// </summary>
        /// <param name="name"> Use this to name/describe the group. </param>
        /// <param name="targetLayerGroup">If passed in, add as child group to that parent group. Otherwise it's added as top level group.</param>
        /// <param name="hiddenInTreeview">This group is hidden in the layer tree, used for internal purpose.</param>
        /// <param name="previewCreationCallback">Method to call to create the preview tilelayer on when there is none.</param>
        /// <returns>The created group layer</returns>
        ILayerGroup CreateLayerGroup(string name, ILayerGroup targetLayerGroup = null, bool hiddenInTreeview = false, LayerGroupCallback previewCreationCallback = null);

        /// <summary>
        /// Appends a free-hand line annotation layer creation operation to the end (back) of the task queue. Upon completion of the task 
        /// the layer will be added to the end (back) of the project's tree structure.
        /// </summary>
        /// <param name="name"> Use this to name the Annotation. </param>
        /// <param name="targetLayerGroup"> Use this to specify optional group into which the layer should be added upon completion. </param>
        /// <param name="position">Use this to define the position of the Annotation</param>
        /// <param name="layerRotation">Use this to define the Rotation of this Annotation</param>
        /// <param name="width"> Use this to define the width of the annotation. </param>
        /// <param name="height"> Use this to define the height of the annotation. </param>
        /// <param name="annotationManager"> Use this to define the Annotationmanager which is needed to find the correct Annotationcreator</param>
        /// <param name="hiddenInTreeview">Indicates if the created layer should be hidden in tree view.</param>
        /// <param name="expandParent">Indicates if the created layer should also expand its parent in tree view.</param>
        /// <param name="withCenterCrosshairs">Indicate if the Annotation should have crosshairs pointing at the defined center on creation.</param>
        /// <returns>The created AnnotationLayer</returns>
        IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup targetLayerGroup, Position position, Angle layerRotation, Length width, Length height,
             IAnnotationManager annotationManager, bool hiddenInTreeview = false, bool expandParent = true, bool withCenterCrosshairs = false, bool checkDisplayName = true);

        /// <summary>
        /// Initiates the process of creating a Pyramid Image Layer based on the given path to the original image file asynchronously.
        /// </summary>
        /// <param name="layerName">Name for the Layer.</param>
        /// <param name="targetGroup">The group the image should be imported to.</param>
        /// <param name="sourceImagePath">The source's original image path.</param>
        /// <param name="position">The center position of the image in x, y, z.</param>
        /// <param name="rotation">The rotation angle.</param>
        /// <param name="hfw">The horizontal field width of the image.</param>
        /// <param name="imageLayerManager">The manager that can be used to get the new initialized pyramid.</param>
        /// <param name="addAsBackground">If set to true, the layer will be placed in the backgrounds section of the layer tree instead of the foreground.</param>
        /// <returns>The created image layer.</returns>
        IImageLayer CreateImagePyramidLayer(string layerName, ILayerGroup targetGroup, string sourceImagePath, Position position, Angle rotation, Length hfw, IImageLayerManager imageLayerManager, bool addAsBackground = false);

        /// <summary>
        /// Tries to find a MAPS layer instance in the Maps tree that matches a given unique layer guid.
        /// </summary>
        /// <param name="layerGuid">The layer guid to search for.</param>
        /// <returns>The matching layer object.</returns>
        ILayer FindLayer(Guid layerGuid);

        /// <summary>
        /// Tries to find the MAPS group layer instance one level above the layer with the given unique layer guid in the Maps tree.
        /// </summary>
        /// <param name="layerGuid">The layer guid of the layer to search the parent for.</param>
        /// <returns>The matching group layer parent object or null</returns>
        ILayerGroup FindParent(Guid layerGuid);

        /// <summary>
        /// Tries to find the MAPS  instance from type T above the layer with the given unique layer guid in the Maps tree.
        /// </summary>
        /// <param name="layerGuid">The layer guid of the layer to search the parent for.</param>
        /// <returns>The matching superior of type T or null</returns>
        T FindNearestParentOfType<T>(Guid layerGuid);

        /// <summary>
        /// Checks the layer tree above the given <see cref="ILayer"/> until a top level group layer is found and 
        /// then checks whether this group has the <see cref="ILayerGroup.HiddenInTreeview"/> flag set.
        /// </summary>
        /// <param name="layer">The layer to check.</param>
        /// <returns>True if it is in a hidden group layer, false otherwise.</returns>
        bool IsLayerInHiddenGroupLayer(ILayer layer);

        /// <summary>
        /// Top level groups of the layer tree.
        /// </summary>
        IEnumerable<ILayerGroup> GetRootLayerGroups();

        /// <summary>
        /// All layers of the project.
        /// </summary>
        IEnumerable<ILayer> GetAllLayers();

        /// <summary>
        /// Returns a display name for layer that can be used, based on displayName.
        /// </summary>
        string VerifyLayerDisplayName(ILayer layer, string displayName);

        /// <summary>
        /// Folder that holds the tiles of tileLayer.
        /// </summary>
        string GetTilesLocation(ITileLayer tileLayer);

        /// <summary>
        /// Creates a pyramid image from inputImageLayer at imageLayerPath. Returns the guid of the
        /// new layer, or null on failure, in which case errorMessage says why. The tracker reports
        /// progress and the token can stop the work.
        /// </summary>
        Guid? CreatePyramidImageFrom(string imageLayerPath, IImageLayer inputImageLayer,
             Services.DataImportService.IProgressTracker tracker,
             System.Threading.CancellationToken cancellationToken, out string errorMessage);

        /// <summary>
        /// Estimates the data size of all pyramid levels for a given tile layer.
        /// </summary>
        /// <param name="layer">The source tile layer to estimate the pyramid size for.</param>
        /// <param name="cancellationToken">A cancellation token to cancel the estimation.</param>
        /// <returns>A Task that returns the estimated size.</returns>
        System.Threading.Tasks.Task<DataSize> EstimatePyramidDataSize(ITileLayer layer, System.Threading.CancellationToken cancellationToken);


        /// <summary>
        /// Estimates the data size of the core level for a given tile layer.
        /// </summary>
        /// <param name="layer">The source tile layer to estimate the core level size for.</param>
        /// <param name="cancellationToken">A cancellation token to cancel the estimation.</param>
        /// <returns>A Task that returns the estimated size.</returns>
        System.Threading.Tasks.Task<DataSize> EstimateLayerCoreDataSize(ITileLayer layer, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Returns a tile layer manager that operates upon the source data of the given tile layer.
        /// </summary>
        /// <param name="tileLayer">The source tile layer to create the manager for.</param>
        /// <returns>A suitable tile layer manager</returns>
        ITileLayerManager GetTileLayerManager(ITileLayer tileLayer);

        /// <summary>
        /// Creates a new subtile layer based on the selected source tile layer.
        /// </summary>
        /// <param name="currentTileLayer">The source tile layer.</param>
        /// <param name="selectedTile">The selected source tile</param>
        /// <param name="numberSubtiles">The number of subtiles for a certain row or column of the subtile layer.</param>
        /// <param name="targetGroup">The target group to add the layer to.</param>
        /// <param name="tileLayerManager">The tile layer manager used to access the source tile layer's data.</param>
        /// <returns>The newly created subtile layer.</returns>
        ITileLayer CreateSubTiles(ITileLayer currentTileLayer, ITile selectedTile, uint numberSubtiles, ILayerGroup targetGroup, ITileLayerManager tileLayerManager);

        /// <summary>
        /// Removes one channel of a layer, given by the layer guid and the channel guid.
        /// </summary>
        void DeleteChannel(Guid layerGuid, Guid channelGuid);

        /// <summary>
        /// Occurs before the layer is removed, and allows cleaning up memory or closing files.
        /// </summary>
        event EventHandler<LayerEventArgs> LayerBeingRemoved;

        /// <summary>
        /// Occurs after a layer has been removed from the UI tree.
        /// </summary>
        event EventHandler<LayerEventArgs> LayerRemoved;

        /// <summary>
        /// Occurs after the layer has been added to the UI tree.
        /// </summary>
        event EventHandler<LayerEventArgs> LayerAdded;

        /// <summary>
        /// Occurs after the layer has been moved rearranged in the UI tree.
        /// </summary>
        event EventHandler<LayerEventArgs> LayerMoved;

        /// <summary>
        /// Occurs after tiles in the layer have been marked as reset. This means some data (properties, metadata) 
        /// have been overwritten which could change the layer's pixel raw data.
        /// </summary>
        event EventHandler<TileLayerEventArgs> TileLayerReset;

        /// <summary>
        /// Occurs after tiles in the layer have been marked as reset. This means some data (properties, metadata) 
        /// have been overwritten which could change the layer's pixel raw data.
        /// </summary>
        event EventHandler<TileLayerPlaneEventArgs> TileLayerPlaneReset;

        /// <summary>
        /// Occurs when a property/metadata of a layer has changed which affects how the layer should be loaded and displayed.
        /// </summary>
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        /// <summary>
        /// Occurs when a property/metadata of a layer has changed which affects how the layer should be loaded and displayed.
        /// </summary>
        event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;

        /// <summary>
        /// Occurs when a tile in the layer has been aquired or removed.
        /// </summary>
        event EventHandler<TileLayerEventArgs> TileLayerAcquiredChanged;

        /// <summary>
        /// Occurs when a tile in the layer has been queued but images acquired before.
        /// </summary>
        event EventHandler<TileLayerEventArgs> TilesQueuedStateInvalidated;

        /// <summary>
        /// Is called when the current layer has changed.
        /// </summary>
        event EventHandler CurrentLayerChanged;
    }
}
