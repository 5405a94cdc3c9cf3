using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// The configuration provider service used for storing user, project and layer specific data.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>
        /// This registers the needed information to store accordingly to the requested filesystem structure.
        /// </summary>
        /// <param name="dataOwnerGuid">The Guid used for identifying the configuration files.</param>
        /// <param name="folderName">A folder name under which the data should be stored.</param>
        void Register(Guid dataOwnerGuid, string folderName);

        /// <summary>
        /// Retrieves the settings that are stored in the location specify by the data owner id.
        /// </summary>
        /// <typeparam name="T">The type of the settings.</typeparam>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="resolver">An optional data contract resolver to resolve abstract and/or interface types during serialization and deserialization.</param>
        /// <param name="dataContractSurrogate">In optional data contract surrogate to replace OS-incompatible types in cross-platform serialization and deserialization.</param>
        /// <returns>The stored settings.</returns>
        T GetSettings<T>(Guid dataOwnerGuid, DataContractResolver resolver = null, IDataContractSurrogate dataContractSurrogate = null);

        /// <summary>
        /// Stores the settings for the owner id specified.
        /// </summary>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="data">The data to be stored.</param>
        void StoreSettings(Guid dataOwnerGuid, object data);

        /// <summary>
        /// Retrieves data that is stored in the project specific location. Data is identified by the plugin descriptor guid.
        /// </summary>
        /// <typeparam name="T">The type of info which should be stored.</typeparam>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="resolver">An optional data contract resolver to resolve abstract and/or interface types during serialization and deserialization.</param>
        /// <returns>The settings stored for the project and plugin.</returns>
        T GetProjectData<T>(Guid dataOwnerGuid, DataContractResolver resolver = null);

        /// <summary>
        /// Retrieves data that is stored in the project specific location. Data is identified by the plugin descriptor and the data guid.
        /// </summary>
        /// <typeparam name="T">The type of info which should be stored.</typeparam>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="dataGuid">A specific guid to identify the data which should be stored.</param>
        /// <returns>The settings stored for the project and plugin.</returns>
        T GetProjectData<T>(Guid dataOwnerGuid, Guid dataGuid);

        /// <summary>
        /// Stores non-layer specific plugin data for the opened project (in the projects folder).
        /// </summary>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="data">The data to be stored.</param>
        void StoreProjectData(Guid dataOwnerGuid, object data);

        /// <summary>
        /// Stores plugin data for the opened project (in the projects folder) and uses an guid to identify the data.
        /// </summary>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="dataGuid">A guid used to identify the data.</param>
        /// <param name="data">The data to be stored.</param>
        void StoreProjectData(Guid dataOwnerGuid, Guid dataGuid, object data);

        /// <summary>
        /// Retrieves the data associated with the given <see cref="ILayerPluginInfo"/> instance that is stored in the project specific location.
        /// </summary>
        /// <typeparam name="T">The type of info which should be stored.</typeparam>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="layerPluginInfo">An instance of <see cref="ILayerPluginInfo"/> identifying the layers extended data.</param>
        /// <param name="dataContractResolver">An optional data contract resolver to resolve abstract and/or interface types during serialization and deserialization.</param>
        /// <returns>The data stored for the layer.</returns>
        T GetLayerData<T>(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo, DataContractResolver dataContractResolver = null);

        /// <summary>
        /// Retrieves the data associated with the given <see cref="ILayerPluginInfo"/> instance that is stored in the project specific location.
        /// </summary>
        /// <param name="dataOwnerGuid">The id of the data owner.</param>
        /// <param name="layerPluginInfo">An instance of <see cref="ILayerPluginInfo"/> identifying the layers extended data.</param>
        /// <param name="data">The data to be stored.</param>
        void StoreLayerData(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo, object data);

        /// <summary>
        /// Same as StoreLayerData(Guid, ILayerPluginInfo, object), but writes into the project at
        /// projectPath instead of the currently opened project. This lets data go into a project
        /// that is not open, for example while it is exported or saved to a new place.
        /// dataOwnerGuid is the same key used by the read methods, so data stored here can only be
        /// read back with the same owner guid and layer info.
        /// </summary>
        void StoreLayerData(Guid dataOwnerGuid, string projectPath, ILayerPluginInfo layerPluginInfo, object data);

        /// <summary>
        /// Returns a <see cref="Stream"/> with the contents of the settings file in binary format.
        /// Use this method only if you really need access to contents as <see cref="Stream"/>, 
        /// otherwise you should use the <see cref="GetSettings"/> method.
        /// </summary>
        /// <returns>A <see cref="Stream"/> with the contents of the settings file in binary format.</returns>
        Stream GetSettingsStream(Guid dataOwnerGuid);

        /// <summary>
        /// Returns a <see cref="Stream"/> with the contents of the project data file in binary format.
        /// Use this method only if you really need access to contents as <see cref="Stream"/>, 
        /// otherwise you should use the <see cref="GetProjectData{T}(Guid, DataContractResolver)"/> method.
        /// </summary>
        /// <returns>A <see cref="Stream"/> with the contents of the project data file in binary format.</returns>
        Stream GetProjectDataStream(Guid dataOwnerGuid);

        /// <summary>
        /// Returns a <see cref="Stream"/> with the contents of the layer data file in binary format.
        /// Use this method only if you really need access to contents as <see cref="Stream"/>, 
        /// otherwise you should use the <see cref="GetProjectData{T}(Guid, DataContractResolver)"/> method.
        /// </summary>
        /// <returns>A <see cref="Stream"/> with the contents of the layer data file in binary format.</returns>
        Stream GetLayerDataStream(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo);

        /// <summary>
        /// Gets the Path to an (existing) folder with non-layer-specific plugin data for the opened project (in the projects folder.
        /// </summary>
        /// <param name="pluginGuid">The id of the data owner.</param>
        /// <returns>The path to the folder.</returns> 
        /// <remarks>The provided path is only guaranteed to exist when the read/write operations are concluded.</remarks>
        string GetPluginProjectFolder(Guid pluginGuid);

        /// <summary>
        /// Same as GetPluginProjectFolder(Guid), but resolves the folder inside the project at
        /// projectPath instead of the currently opened project. Only a path is returned, so the
        /// folder may not exist until data has been written there. Use this overload when the
        /// target project differs from the open one.
        /// </summary>
        string GetPluginProjectFolder(string projectPath, Guid pluginGuid);

        /// <summary>
        /// Gets the Path to a (possibly non-existing) folder with layer-specific data for a specific tileLayer in the currently opened project (in the layer folder'.
        /// </summary>
        /// <param name="layer">Tile layer.</param>
        /// <returns>The path to the folder.</returns>
        /// <remarks>
        /// The provided path is only guaranteed to exist when the layer has been stored (i.e. has been in a project once). 
        /// If the layer is unstored first use <see cref="StoreLayerData"/> to create the folder.
        /// </remarks>
        string GetTileLayerDataFolder(ITileLayer layer);

        /// <summary>
        /// Same as GetTileLayerDataFolder(ITileLayer), but for the project at projectPath. The
        /// folder is only sure to exist when the layer has already been stored in that project. For
        /// a layer that was never stored, the path can point to a folder that does not exist, so
        /// create it or store layer data before writing files there.
        /// </summary>
        string GetTileLayerDataFolder(string projectPath, ITileLayer layer);

        /// <summary>
        /// Gets the Path to a (possibly non-existing) folder with layer-specific meta-data for a specific layer in the currently opened project (in the meta-data folder'.
        /// </summary>
        /// <param name="layer">Layer.</param>
        /// <returns>The path to the folder.</returns>
        /// <remarks>
        /// The provided path is only guaranteed to exist when the layer has been stored (i.e. has been in a project once). 
        /// If the layer is unstored first use <see cref="StoreLayerData"/> to create the folder.
        /// </remarks>
        string GetLayerMetaDataFolder(ILayerPluginInfo layer);

        /// <summary>
        /// Same as GetLayerMetaDataFolder(ILayerPluginInfo), but for the project at projectPath
        /// instead of the open project. The folder is only sure to exist after the layer has been
        /// stored there.
        /// </summary>
        string GetLayerMetaDataFolder(string projectPath, ILayerPluginInfo layer);

        /// <summary>
        /// Removes stored settings.
        /// </summary>
        /// <param name="dataOwnerGuid">The deleted.</param>
        void DeleteSettings(Guid dataOwnerGuid);

        /// <summary>
        /// Removes stored project data.
        /// </summary>
        /// <param name="dataOwnerGuid"></param>
        void DeleteProjectData(Guid dataOwnerGuid);

        /// <summary>
        /// Removes stored project data for the data owner id and data guid
        /// </summary>
        /// <param name="dataOwnerGuid">The data owner guid.</param>
        /// <param name="dataGuid">The data guid.</param>
        void DeleteProjectData(Guid dataOwnerGuid, Guid dataGuid);

        /// <summary>
        /// Removes the layer specific info for a layer.
        /// </summary>
        /// <param name="dataOwnerGuid">The <see cref="IPluginDescriptor.Guid"/>that owns the data.</param>
        /// <param name="layerPluginInfo">The layer info to be removed.</param>
        void DeleteLayerData(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo);

        /// <summary>
        /// Gets the Base directory where all data is being stored.
        /// </summary>
        string AppDataDir { get; }

        /// <summary>
        /// Gets the root app data directory for the product (of all versions).
        /// </summary>
        string PerseusAppDataDir { get; }

        /// <summary>
        /// Gets the root app for the product for the current version.
        /// </summary>
        string PerseusVersionAppDataDir { get; }

        /// <summary>
        /// Gets the root app data directories for the product for previous versions.
        /// </summary>
        IEnumerable<string> OldPerseusVersionAppDataDirs { get; }
    }
}
