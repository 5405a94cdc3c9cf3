namespace MapsPlugin.XPS.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Maps.Plugins.Interfaces.Services;

    /// <summary>
    /// The plugin's application settings; a change of Enabled takes effect after a restart.
    /// </summary>
    [DataContract]
    public class XpsSettings
    {
        [DataMember]
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// A fiducial of the holder and the image it was found on.
    /// </summary>
    [DataContract]
    public class XpsFiducial
    {
        [DataMember]
        public Guid FiducialGuid { get; set; }

        [DataMember]
        public Guid ImageGuid { get; set; }
    }

    [DataContract]
    public class XpsHolder
    {
        [DataMember]
        public List<XpsFiducial> Fiducials { get; set; } = new List<XpsFiducial>();
    }

    /// <summary>
    /// The plugin's data in a project: the holder the XPS data was measured on, if any.
    /// </summary>
    [DataContract]
    public class XpsProjectSettings
    {
        [DataMember]
        public XpsHolder Holder { get; set; }
    }

    /// <summary>
    /// Holds the open project's XPS settings, read from the project when one is opened.
    /// </summary>
    public class XpsProjectSettingsHolder
    {
        public XpsProjectSettingsHolder(IProjectManagerService projectManagerService, IConfigurationProvider configurationProvider)
        {
            projectManagerService.CurrentProjectPostChanged += (sender, e) =>
            {
                this.ProjectSettings = configurationProvider.GetProjectData<XpsProjectSettings>(PluginGuidHolder.Guid) ?? new XpsProjectSettings();
                this.ProjectSettingsChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public XpsProjectSettings ProjectSettings { get; private set; }

        public event EventHandler ProjectSettingsChanged;
    }
}
