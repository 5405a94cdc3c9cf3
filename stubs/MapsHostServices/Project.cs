// Stand-in for the Maps host's project side: the project manager (one open project, a folder on disk), the
// configuration provider (plug-in and layer folders inside the project, plug-in project data as DataContract XML),
// the application service and the dispatcher (this host has one thread: calls run at once).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Exceptions;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Host.Services
{
    public class Project : IProject
    {
        public Project(string displayName, string fileSystemLocation)
        {
            DisplayName = displayName;
            FileSystemLocation = fileSystemLocation;
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get; }
        public string Description { get; set; }
        public string FileSystemLocation { get; }
        public IHolderInfo Holder { get; private set; }
        public void SetHolder(Guid holderGuid) => throw new NotSupportedException("not offered by the stand-in host");
        public void AssignUniqueLayerName(ILayerGroup targetGroup, ILayer newLayer) => throw new NotSupportedException("not offered by the stand-in host");
    }

    public class ProjectManagerService : IProjectManagerService
    {
        private readonly ObservableCollection<IProjectInfo> projects = new ObservableCollection<IProjectInfo>();

        public ProjectManagerService()
        {
            Projects = new ReadOnlyObservableCollection<IProjectInfo>(projects);
        }

        public ReadOnlyObservableCollection<IProjectInfo> Projects { get; }
        public ObservableCollection<IProjectInfo> SelectedProjects { get; } = new ObservableCollection<IProjectInfo>();
        public IProject CurrentProject { get; private set; }
        public event EventHandler<ProjectEventArgs> CurrentProjectChanged;
        public event EventHandler<ProjectEventArgs> CurrentProjectPostChanged;

        /// <summary>Opens (creating the folder if needed) a project; the two events come as the host raises them.</summary>
        public IProject OpenProject(string displayName, string folder)
        {
            Directory.CreateDirectory(folder);
            var project = new Project(displayName, folder);
            projects.Add(project);
            CurrentProject = project;
            CurrentProjectChanged?.Invoke(this, new ProjectEventArgs(project));
            CurrentProjectPostChanged?.Invoke(this, new ProjectEventArgs(project));
            return project;
        }
    }

    public class ConfigurationProvider : IConfigurationProvider
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly IProjectManagerService projectManagerService;

        public ConfigurationProvider(IProjectManagerService projectManagerService)
        {
            this.projectManagerService = projectManagerService;
        }

        private string ProjectPath => projectManagerService.CurrentProject?.FileSystemLocation ?? throw new NoProjectException();

        private static T Read<T>(string file)
        {
            if (!File.Exists(file))
            {
                return default(T);
            }

            using (var stream = File.OpenRead(file))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        private static void Write(string file, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var stream = File.Create(file))
            {
                new DataContractSerializer(data.GetType()).WriteObject(stream, data);
            }
        }

        public void Register(Guid dataOwnerGuid, string folderName) => throw NotHere();
        public T GetSettings<T>(Guid dataOwnerGuid, DataContractResolver resolver = null, IDataContractSurrogate dataContractSurrogate = null) => throw NotHere();
        public void StoreSettings(Guid dataOwnerGuid, object data) => throw NotHere();
        public T GetProjectData<T>(Guid dataOwnerGuid, DataContractResolver resolver = null) => Read<T>(Path.Combine(GetPluginProjectFolder(dataOwnerGuid), "ProjectData.xml"));
        public T GetProjectData<T>(Guid dataOwnerGuid, Guid dataGuid) => throw NotHere();
        public void StoreProjectData(Guid dataOwnerGuid, object data) => Write(Path.Combine(GetPluginProjectFolder(dataOwnerGuid), "ProjectData.xml"), data);
        public void StoreProjectData(Guid dataOwnerGuid, Guid dataGuid, object data) => throw NotHere();
        public T GetLayerData<T>(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo, DataContractResolver dataContractResolver = null) => throw NotHere();
        public void StoreLayerData(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo, object data) => throw NotHere();
        public void StoreLayerData(Guid dataOwnerGuid, string projectPath, ILayerPluginInfo layerPluginInfo, object data) => throw NotHere();
        public Stream GetSettingsStream(Guid dataOwnerGuid) => throw NotHere();
        public Stream GetProjectDataStream(Guid dataOwnerGuid) => throw NotHere();
        public Stream GetLayerDataStream(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo) => throw NotHere();
        public string GetPluginProjectFolder(Guid pluginGuid) => GetPluginProjectFolder(ProjectPath, pluginGuid);
        public string GetPluginProjectFolder(string projectPath, Guid pluginGuid) => Path.Combine(projectPath, "PluginsData", pluginGuid.ToString());
        public string GetTileLayerDataFolder(ITileLayer layer) => GetTileLayerDataFolder(ProjectPath, layer);
        public string GetTileLayerDataFolder(string projectPath, ITileLayer layer) => Path.Combine(projectPath, "LayersData", "Layer_" + layer.Guid);
        public string GetLayerMetaDataFolder(ILayerPluginInfo layer) => GetLayerMetaDataFolder(ProjectPath, layer);
        public string GetLayerMetaDataFolder(string projectPath, ILayerPluginInfo layer) => Path.Combine(projectPath, "LayersData", "Layer_" + layer.Guid, "Metadata");
        public void DeleteSettings(Guid dataOwnerGuid) => throw NotHere();
        public void DeleteProjectData(Guid dataOwnerGuid) => throw NotHere();
        public void DeleteProjectData(Guid dataOwnerGuid, Guid dataGuid) => throw NotHere();
        public void DeleteLayerData(Guid dataOwnerGuid, ILayerPluginInfo layerPluginInfo) => throw NotHere();
        public string AppDataDir { get => throw NotHere(); }
        public string PerseusAppDataDir { get => throw NotHere(); }
        public string PerseusVersionAppDataDir { get => throw NotHere(); }
        public IEnumerable<string> OldPerseusVersionAppDataDirs { get => throw NotHere(); }
    }

    public class ApplicationService : IApplicationService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly IProjectManagerService projectManagerService;

        public ApplicationService(IProjectManagerService projectManagerService)
        {
            this.projectManagerService = projectManagerService;
        }

        public Version Version => typeof(ApplicationService).Assembly.GetName().Version;
        public Version PluginInterfaceVersion { get => throw NotHere(); }
        public bool IsOfflineViewer { get; set; }
        public bool IsOfflinePlugin { get; set; }
        public bool IsOnline { get; set; }
        public event EventHandler CurrentProjectChanging;
        public event EventHandler CurrentProjectChanged;
        public event EventHandler CurrentProjectWillBeSaved;
        public event EventHandler CurrentProjectHasBeenSaved;
        public IProject CurrentProject => projectManagerService.CurrentProject;
        public IApplicationState DefaultState { get => throw NotHere(); }
        public IApplicationState CurrentState { get => throw NotHere(); }
        public IApplicationStateSequence CurrentSequence { get => throw NotHere(); }
        public IReadOnlyCollection<IApplicationStateSequence> AvailableSequences { get => throw NotHere(); }
        public void AddStateSequence(IApplicationStateSequence sequence) => throw NotHere();
        public void RemoveStateSequence(IApplicationStateSequence sequence) => throw NotHere();
        public event EventHandler CurrentStateChanged;
        public event EventHandler<ApplicationSequenceEventArgs> CurrentSequenceChanged;
        public event EventHandler<ApplicationSequenceEventArgs> StateSequenceAdded;
        public event EventHandler<ApplicationSequenceEventArgs> StateSequenceRemoved;
        public event EventHandler Closing;
        public long GetAvailableDiskSpace() => throw NotHere();
        public T GetSettings<T>() => throw NotHere();
    }

    public class DispatcherService : IDispatcherService
    {
        public void Invoke(Delegate method, params object[] args) => method.DynamicInvoke(args);
        public void BeginInvoke(Delegate method, params object[] args) => method.DynamicInvoke(args);
        public void BeginInvoke(Action method) => method();
    }
}
