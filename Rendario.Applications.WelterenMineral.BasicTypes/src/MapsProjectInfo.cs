using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using JetBrains.Annotations;
using CommonServiceLocator;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// The contract name and namespace must match those written in existing project files, or
    /// deserialization rejects the root element.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project", Name = "PerseusProject")]
    public class MapsProjectInfo
    {
        /// <summary>
        /// Used both to probe a folder for a project and to recognise a direct path to the file;
        /// the comparison is case-sensitive.
        /// </summary>
        public static string ProjectDataFileName = "MapsProject.xml";

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "guid")]
        public Guid Guid { get; set; }

        [DataMember]
        public List<ProjectOpenedRecord> History { get; set; }

        [DataMember]
        public List<LayerGroup> LayerGroups { get; set; }

        /// <summary>
        /// If the project data file existed in a file system path then the containing folder is tracked here.
        /// Note that this is not serialized.
        /// </summary>
        public string ProjectPath { get; set; }

        /// <summary>
        /// Lets layers of types this assembly does not know still load: when the known-type
        /// resolver fails, the declared type picks a fallback, so an unrecognised ILayer becomes an
        /// UnknownLayer instead of failing the whole project.
        /// </summary>
        protected class MapsDataContractResolver : DataContractResolver
        {
            private readonly Dictionary<Type, Type> _unknownTypes = new Dictionary<Type, Type>
            {
                [typeof(ILayer)] = typeof(UnknownLayer),
                [typeof(LayerGroup)] = typeof(LayerGroup),
                [typeof(ProjectOpenedRecord)] = typeof(ProjectOpenedRecord),
            };

            public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
            {
                // Serialization is passed straight to the known-type resolver; the fallback only
                // applies when reading.
                return knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
            }

            public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
            {
                Type resolvedType = knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
                // A null declared type gives no fallback to look up, so the known-type result,
                // even null, is returned as is.
                if (resolvedType != null || declaredType == null)
                {
                    return resolvedType;
                }

                // Leaves resolvedType null when the declared type has no fallback entry.
                _unknownTypes.TryGetValue(declaredType, out resolvedType);
                return resolvedType;
            }
        }

        /// <summary>
        /// Resolved on every access, so a service locator must be configured before EDS layers are
        /// looked up.
        /// </summary>
        private IMapsProjectHelper mapsProjectHelper => ServiceLocator.Current.GetInstance<IMapsProjectHelper>();

        private static readonly Guid EdsPluginGuid = new Guid("{726782A4-563B-40ed-9C4C-0365B69FDFBC}");

        /// <summary>
        /// Inspects the project containing this MapsProjectInfo instance to determine if it includes any
        /// layers that are EDS layers. This can be used by client code to present additional UI and tools
        /// to users to pick EDS positions or to let them jump to EDS positions.
        /// </summary>
        /// <returns>A collection of EDS tile layers in this project.</returns>
        public IEnumerable<TileLayer> GetEdsLayers()
        {
            // Materialised once here; each search below receives its own copy of the list.
            var tileLayerForEachLayer = FindAllTileLayersInProject(LayerGroups);
            IEnumerable<TileLayer> loadedEdsLayers = LoadLegacyEdsLayers(tileLayerForEachLayer.ToList());
            // The legacy plugin-guid tag takes precedence; the helper is queried for X-ray files
            // only when no tile layer is tagged.
            if (!loadedEdsLayers.Any())
            {
                loadedEdsLayers = LoadNewEdsLayers(tileLayerForEachLayer.ToList());
            }

            return loadedEdsLayers;
        }

        /// <summary>
        /// Begin recursion loop for finding every TileLayer in the given layer groups as well as
        /// in each nested layer group.
        /// </summary>
        /// <param name="layerGroups">Layer groups to begin searching from.</param>
        /// <returns>Collection of all TileLayers found in the layerGroups.</returns>
        private IEnumerable<TileLayer> FindAllTileLayersInProject(IEnumerable<LayerGroup> layerGroups)
        {
            var tileLayers = new List<TileLayer>();
            foreach (var layerGroup in layerGroups)
            {
                RecursivelyFindAllTileLayers(tileLayers, layerGroup);
            }

            return tileLayers;
        }

        /// <summary>
        /// Recursively travels the layer groups, adding each found TileLayer to the given tileLayers list.
        /// </summary>
        /// <param name="tileLayers">List to add TileLayers to.</param>
        /// <param name="layerGroup">Layer group to search for TileLayers in.</param>
        private void RecursivelyFindAllTileLayers(List<TileLayer> tileLayers, LayerGroup layerGroup)
        {
            // Groups may nest to any depth; a null Layers list, as a missing element would leave
            // it, throws here.
            foreach (var layer in layerGroup.Layers)
            {
                if (layer is TileLayer tileLayer)
                {
                    tileLayers.Add(tileLayer);
                }

                // Checked separately from TileLayer so a type that is both would be collected and
                // also descended into.
                if (layer is LayerGroup childGroup)
                {
                    RecursivelyFindAllTileLayers(tileLayers, childGroup);
                }
            }
        }

        /// <summary>
        /// Find any tile layers in the tileLayers list that have X-ray assets in this project. Use the
        /// mapsProjectHelper for the platform to locate files in the project and determine availability of X-ray spectra.
        /// </summary>
        /// <param name="tileLayers">Tile layers to search for validity of X-ray spectrum data.</param>
        /// <returns>Collection of tile layers that have X-ray spectrum data in the project.</returns>
        private IEnumerable<TileLayer> LoadNewEdsLayers(List<TileLayer> tileLayers)
        {
            foreach (var tileLayer in tileLayers)
            {
                // Lazy: the helper is called once per layer each time the result is enumerated,
                // not when GetEdsLayers returns.
                if (mapsProjectHelper.XrayDataExistsForLayer(tileLayer.Guid, ProjectPath))
                {
                    yield return tileLayer;
                }
            }
        }

        /// <summary>
        /// Returns tile layers found in a legacy format project that have an EDS plugin guid.
        /// </summary>
        /// <param name="tileLayers">Tile layers to filter.</param>
        /// <returns>Tile layers tagged as EDS layers.</returns>
        private IEnumerable<TileLayer> LoadLegacyEdsLayers(List<TileLayer> tileLayers)
        {
            foreach (var tileLayer in tileLayers)
            {
                if (tileLayer.PluginGuid == EdsPluginGuid)
                {
                    yield return tileLayer;
                }
            }
        }

        /// <summary>
        /// Returns true if the given path points at a Maps project folder or directly at a maps project XML
        /// serialization file.
        /// </summary>
        /// <param name="path">Path to examine to determine if project exists.</param>
        /// <returns>true iff the given path is a folder with a serialized Maps project in it, or the given path directly at a project XML file itself.</returns>
        public static bool IsMapsProject(string path)
        {
            // A path without an extension is treated as a folder, so a project file renamed
            // without an extension is not recognised.
            if (string.IsNullOrEmpty(Path.GetExtension(path)))
            {
                return File.Exists(Path.Combine(path, ProjectDataFileName));
            }

            return Path.GetFileName(path) == ProjectDataFileName;
        }

        /// <summary>
        /// Creates a MapsProjectInfo from a Maps project folder.
        /// </summary>
        /// <param name="xmlPath">either a path to the project folder containing the MapsProject.xml project file, or a path directly to the MapsProject.xml project file itself</param>
        /// <returns>The maps project info derived by deserializing the project file, or null if the path doesn't point to a project folder.</returns>
        [CanBeNull]
        public static MapsProjectInfo Create(string xmlPath)
        {
            if (!IsMapsProject(xmlPath))
            {
                return null;
            }

            // Resolves the folder form to the project file inside it, mirroring the check in
            // IsMapsProject.
            string xmlFile = string.IsNullOrEmpty(Path.GetExtension(xmlPath)) ? Path.Combine(xmlPath, ProjectDataFileName) : xmlPath;
            using (FileStream fileStream = new FileStream(xmlFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan))
            using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(fileStream, new XmlDictionaryReaderQuotas()))
            {
                // The resolver is what lets unknown layer types load; the quota of int.MaxValue
                // objects allows very large layer trees.
                var serializer = new DataContractSerializer(typeof(MapsProjectInfo), null, int.MaxValue, false, false, null, new MapsDataContractResolver());
                
                var deserialized = (MapsProjectInfo) serializer.ReadObject(reader, true);
                // Set after reading because ProjectPath is not a data member; it is later passed
                // to the helper to locate X-ray files.
                deserialized.ProjectPath = Path.GetDirectoryName(xmlFile);
                return deserialized;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project")]
    public class ProjectOpenedRecord : IExtensibleDataObject
    {
        [DataMember]
        public string ComputerName { get; set; }

        [DataMember]
        public string MicroscopeModel { get; set; }

        [DataMember]
        public Version MicroscopeVersion { get; set; }

        [DataMember]
        public Version ApplicationVersion { get; set; }

        [DataMember]
        public DateTime DateTime { get; set; }

        [DataMember]
        public Guid PluginGuid { get; set; }
        
        /// <summary>
        /// Holds elements from newer files that these classes do not declare, so they survive a
        /// round trip.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(IsReference = true)]
    public class UnknownLayer
        : ILayer
        , IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public Guid Guid { get; set; }
        
        [DataMember(Name = "displayName", Order = 2)]
        public string DisplayName { get; set; }

        [DataMember(Name = "visible", Order = 3)]
        public bool Visible { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// Both KnownType entries are needed for the polymorphic Layers list to hold tiles and nested
    /// groups.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project")]
    [KnownType(typeof(TileLayer))]
    [KnownType(typeof(LayerGroup))]
    public class LayerGroup
        : ILayer
        , IExtensibleDataObject
    {
        [DataMember]
        public List<ILayer> Layers { get; set; }

        [DataMember]
        public Guid Guid { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "visible")]
        public bool Visible { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Rendario.Applications.Perseus.Project")]
    public class TileLayer
        : ILayer
        , IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public Guid Guid { get; set; }

        [DataMember(Name = "displayName", Order = 2)]
        public string DisplayName { get; set; }

        [DataMember(Name = "visible", Order = 3)]
        public bool Visible { get; set; }

        [DataMember(Name = "pluginGuid", Order = 4)]
        public Guid PluginGuid { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }

        public string FriendlyName
        {
            get
            {
                // Display names may carry a path in either separator style; only the last part is
                // shown.
                int lastBackslash = DisplayName.LastIndexOf('\\');
                int lastForwardSlash = DisplayName.LastIndexOf('/');
                // A separator at index zero alone is kept, so "/name" is returned unchanged;
                // "a/b\\c" gives "c".
                if (lastForwardSlash <= 0 && lastBackslash <= 0)
                {
                    return DisplayName;
                }

                return DisplayName.Substring(Math.Max(lastForwardSlash, lastBackslash) + 1);
            }
        }
    }
}
