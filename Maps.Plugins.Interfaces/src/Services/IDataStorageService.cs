using System;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// This service should be used by any plugin wishing to store files in a MAPS project.
    /// </summary>
    public interface IDataStorageService
    {
        /// <summary>
        /// Notifies that MAPS has stored data as requested by some plugin.
        /// </summary>
        event EventHandler<EventArgs<IDataStoreResult>> DataStored;

        /// <summary>
        /// Stores a file in a current MAPS project location. The file will be stored in the project folder, inside the 
        /// sub folder for data.
        /// </summary>
        /// <param name="sourceFilePath">The full path of the file to store.</param>
        /// <param name="pluginDescriptor">The plugin descriptor of the plugin which is only needed if the 
        /// requesting plugin (which is handing in this call) is not equal to the final owner of the data.
        /// This is the case for example if a PreviewTileGenerator is calling this method; in such a case, the 
        /// plugin descriptor should identify that PreviewTileGenerator.</param>
        /// <returns>The full path of the stored file.</returns>
        IDataStoreResult StoreFile(string sourceFilePath, IPluginDescriptor pluginDescriptor = null, bool overWrite = false);

        /// <summary>
        /// Same as StoreFile, but puts the file into the data area of the layer with layerGuid.
        /// pluginDescriptor is only needed when the final owner of the data is not the calling
        /// plugin. If overWrite is false, an existing file of that name is not replaced. The result
        /// gives the full path and the path inside the project.
        /// </summary>
        IDataStoreResult StoreFileForLayer(string sourceFilePath, Guid layerGuid, IPluginDescriptor pluginDescriptor = null, bool overWrite = false);

        /// <summary>
        /// Copies a whole folder into the data area of the layer. There is no overWrite flag here,
        /// unlike the file overloads.
        /// </summary>
        IDataStoreResult StoreFolderForLayer(string sourceFolderPath, Guid layerGuid, IPluginDescriptor pluginDescriptor = null);

        /// <summary>
        /// Deletes a file by the project-relative path that StoreFileForLayer returned in
        /// PathInProject. Returns false when nothing was deleted.
        /// </summary>
        bool DeleteFileFromLayer(Guid layerGuid, string pathInProject);
    }

    /// <summary>
    /// Result of a store call, also passed with the DataStored event.
    /// </summary>
    public interface IDataStoreResult
    {
        /// <summary>
        /// Absolute path of the stored copy.
        /// </summary>
        string FullPath { get; }
        /// <summary>
        /// Path relative to the project; keep this one, because the absolute path changes when the
        /// project moves.
        /// </summary>
        string PathInProject { get; }
        /// <summary>
        /// Layer the data belongs to.
        /// </summary>
        ILayer Layer { get; }
        /// <summary>
        /// Plugin that owns the data.
        /// </summary>
        IPluginDescriptor PluginDescriptor { get; }
    }
}
