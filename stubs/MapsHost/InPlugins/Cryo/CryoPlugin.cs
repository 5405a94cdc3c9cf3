// Stand-in for the Cryo plug-in's manager (Rendario.Applications.Perseus.Plugin.Cryo.Manager) that the AutoTEM bridge
// service (031) works with: the plug-in's GUID, its site annotation manager, the parameters it keeps per site and the
// project settings (the lock), kept in the project through the host's configuration provider.
// Compiled into the Plugins assembly with part 031 (see build/parts/031.props).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Plugin.Cryo.AutoTemBridge.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using EventArgs = System.EventArgs;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    public static class PluginGuidHolder
    {
        public static readonly Guid Guid = new Guid("{5B0E4C7A-2F1D-4E8B-9C63-7A1D2E4F6B80}");
    }

    /// <summary>Creates the site annotations (lamella sites) of the Cryo plug-in.</summary>
    public class SiteManager : IAnnotationManager
    {
        public Guid PluginGuid => PluginGuidHolder.Guid;
        public string DisplayName => "Site Manager";
        public string AnnotationDefaultName => "Site";
        public bool CanServe(IAnnotationLayer layer) => layer.PluginGuid == PluginGuid;

        public bool OnCreateNewAnnotationLayer(IAnnotationLayer layer)
        {
            layer.Color = Color.Orange;
            return true;
        }
    }

    public class SiteTimelineNote
    {
        public SiteTimelineNote(DateTime time, string text)
        {
            Time = time;
            Text = text;
        }

        public DateTime Time { get; }
        public string Text { get; }
    }

    public class SiteParameters : INotifyPropertyChanged
    {
        private ELamellaStatus lamellaStatus;
        private Position lamellaPosition;

        public ELamellaStatus LamellaStatus
        {
            get => lamellaStatus;
            set { lamellaStatus = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LamellaStatus))); }
        }

        public Position LamellaPosition
        {
            get => lamellaPosition;
            set { lamellaPosition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LamellaPosition))); }
        }

        public List<SiteTimelineNote> TimelineItems { get; } = new List<SiteTimelineNote>();

        public event PropertyChangedEventHandler PropertyChanged;
    }

    [DataContract]
    public class CryoProjectSettings
    {
        private bool isLocked;

        public event EventHandler Changed;

        [DataMember]
        public bool IsLocked
        {
            get => isLocked;
            set { isLocked = value; Changed?.Invoke(this, EventArgs.Empty); }
        }
    }

    /// <summary>The open project's Cryo settings: read when a project opens, stored when they change.</summary>
    public class CryoProjectSettingsHolder
    {
        private readonly IConfigurationProvider configurationProvider;

        public CryoProjectSettingsHolder(IProjectManagerService projectManagerService, IConfigurationProvider configurationProvider)
        {
            this.configurationProvider = configurationProvider;
            projectManagerService.CurrentProjectChanged += (sender, e) =>
            {
                ProjectSettings = configurationProvider.GetProjectData<CryoProjectSettings>(PluginGuidHolder.Guid) ?? new CryoProjectSettings();
                ProjectSettings.Changed += (s, a) => configurationProvider.StoreProjectData(PluginGuidHolder.Guid, ProjectSettings);
            };
        }

        public CryoProjectSettings ProjectSettings { get; private set; }
    }
}
