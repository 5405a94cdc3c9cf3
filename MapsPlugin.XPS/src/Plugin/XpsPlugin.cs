/*
 * The XPS plugin's entry point, exported through MEF as an IPluginFactory. Initialize must run
 * first: it keeps the service locator and builds one project-settings holder and one export
 * workflow. It hands these to the main menu and toolbar view models, so both see the same project
 * settings. GetWorkflows offers that single workflow, and CreateLayerViewModel reads this plugin's
 * parameters from a layer to choose the panel.
 */
namespace MapsPlugin.XPS
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Reflection;

    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;
    using Maps.Plugins.Services.Layers.DataCache;
    using Maps.Plugins.ViewModels;
    using Maps.Plugins.ViewModels.Messaging;

    using MapsPlugin.XPS.Manager;
    using MapsPlugin.XPS.ViewModels;

    /// <summary>
    /// The XPS plugin: creates its menus', toolbar's and settings tab's view models when the host initializes it,
    /// offers its export workflow, and creates the panel of a layer that holds XPS data.
    /// </summary>
    [InheritedExport(typeof(IPluginFactory))]
    public class XpsPlugin : IPluginFactory, IPluginDescriptor, IWorkflowFactory
    {
        /// <summary>
        /// Set by Initialize and passed to every layer panel that CreateLayerViewModel builds.
        /// </summary>
        private IServiceLocator serviceLocator;
        private ExportWorkflow exportWorkflow;

        public string DisplayName => "XPS";

        /// <summary>
        /// Returns the version of the assembly this code runs from, read anew each time the
        /// property is accessed.
        /// </summary>
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public bool Active => true;

        public IApplicationState DefaultState => null;

        public Guid PluginGuid => PluginGuidHolder.Guid;

        /// <summary>
        /// Created with the object, so the settings tab built in Initialize edits this same
        /// instance; Enabled starts true.
        /// </summary>
        public XpsSettings Settings { get; } = new XpsSettings();

        public XpsProjectSettingsHolder ProjectSettingsHolder { get; private set; }

        public MainMenuViewModel MainMenu { get; private set; }

        public PluginMainMenuViewModel PluginMainMenu { get; private set; }

        public ToolbarViewModel Toolbar { get; private set; }

        public XpsSettingsViewModel SettingsTab { get; private set; }

        public void Initialize(IServiceLocator serviceLocator)
        {
            this.serviceLocator = serviceLocator;
            // Both services are looked up once here. The holder only subscribes to project
            // changes, so its ProjectSettings stays unset until the first project change after
            // this call.
            this.ProjectSettingsHolder = new XpsProjectSettingsHolder(
                serviceLocator.GetService<IProjectManagerService>(), serviceLocator.GetService<IConfigurationProvider>());
            this.exportWorkflow = new ExportWorkflow(serviceLocator.GetService<ILayersManagerService>());

            this.MainMenu = new MainMenuViewModel(serviceLocator, this.exportWorkflow, this.ProjectSettingsHolder);
            this.PluginMainMenu = new PluginMainMenuViewModel(serviceLocator);
            // The toolbar receives the offline-viewer flag as it stands now, as a copied bool
            // rather than a live value.
            this.Toolbar = new ToolbarViewModel(
                serviceLocator.GetService<IEventAggregator>(),
                serviceLocator.GetService<IApplicationService>().IsOfflineViewer,
                this.ProjectSettingsHolder);
            this.SettingsTab = new XpsSettingsViewModel(this.Settings);
        }

        public void Close()
        {
        }

        public IList<IWorkflow> GetWorkflows()
        {
            // Returns a new list on each call, holding the workflow created in Initialize.
            return new List<IWorkflow> { this.exportWorkflow };
        }

        public void InitializeWorkflows(IWorkflowCreator creator)
        {
        }

        /// <summary>
        /// The panel for an annotation layer carrying XPS data (a point measurement or a line scan) or for an image
        /// layer of a snap map, or null for any other layer.
        /// </summary>
        public ViewModelBase CreateLayerViewModel(ILayer layer)
        {
            if (layer is IAnnotationLayer annotation)
            {
                // Each cache is keyed by this plugin's Guid, so only parameters stored under it
                // are found. Point data is tried before line scans, and the first lookup that
                // returns parameters decides the panel.
                var xpsData = new AnnotationLayerDataCache<XpsDataParameters>(PluginGuidHolder.Guid).GetParameters(annotation);
                if (xpsData != null)
                {
                    return new XpsDataViewModel(this.serviceLocator, annotation, xpsData);
                }

                var lineScan = new AnnotationLayerDataCache<LineScanParameters>(PluginGuidHolder.Guid).GetParameters(annotation);
                if (lineScan != null)
                {
                    return new LineScanViewModel(this.serviceLocator, annotation, lineScan);
                }
            }

            if (layer is IImageLayer image)
            {
                var snapMap = new ImageLayerDataCache<SnapMapParameters>(PluginGuidHolder.Guid).GetParameters(image);
                if (snapMap != null)
                {
                    return new SnapMapViewModel(this.serviceLocator, image, snapMap);
                }
            }

            // Layers without any of these parameters, and layers of other kinds such as tile
            // layers, get no panel.
            return null;
        }
    }
}
