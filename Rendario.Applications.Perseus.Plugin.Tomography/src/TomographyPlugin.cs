/*
 * Acts as the Tomography plugin's entry point for the host, found through its MEF export as an
 * IPluginFactory, and declares the TEM plugin as a dependency. Initialize pulls the host's
 * services, builds the import service and one shared menu view model, and registers a factory for
 * the menu bar addon under this plugin's Guid. If no connected microscope manager is available, it
 * returns before any of this happens. GetService and GetServices answer lookups from an internal
 * object list. No workflows are contributed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.ViewModels;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Views;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin
{
    /// <summary>
    /// TomographyPlugin is the main class for the Tomography Plugin. 
    /// It initializes the workflows and configures any required services
    /// </summary>
    [InheritedExport(typeof(IPluginFactory))]
    [Export(typeof(TomographyPlugin))]
    public class TomographyPlugin : IPluginFactory, IServiceLocator, IPluginDescriptor, IWorkflowFactory, IPluginDependencies
    {
        /// <summary>
        /// Searched by GetService and GetServices, which match entries by their runtime type.
        /// </summary>
        private readonly List<object> pluginList = new List<object>();

        #region IPluginDescriptor

        public string DisplayName
        {
            get { return "Tomography"; }
        }

        public System.Version Version
        {
            // Reads the version of the assembly that contains this code, so it follows the built
            // assembly rather than a fixed value.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public bool Active
        {
            get { return true; }
        }

        public IApplicationState DefaultState
        {
            get { return null; }
        }

        #endregion

        #region IPluginFactory

        /// <summary>
        /// Every service except the microscope manager is fetched only after the connection check,
        /// so an unconnected host gets no menu addon.
        /// </summary>
        public void Initialize(IServiceLocator serviceLocator)
        {
            var microscopeManager = serviceLocator.GetService<ITemMicroscopeManager>();
            // A missing manager and a disconnected one are handled the same way: Initialize
            // returns silently with nothing registered.
            if (microscopeManager == null || !microscopeManager.IsConnected)
            {
                return;
            }

            var dialogService = serviceLocator.GetService<IDialogService>();
            var dialogFactoryService = serviceLocator.GetService<IDialogFactoryService>();
            var tileSetTemplatesService = serviceLocator.GetService<ITileSetTemplatesService>();
            var layersManagerService = serviceLocator.GetService<ILayersManagerService>();
            // The data service is created here and only handed to the import service, which owns
            // its use from then on.
            TomographyDataService tomographyDataService = new TomographyDataService();
            var tomographyImportService = new TomographyImportService(
                microscopeManager,
                dialogService,
                dialogFactoryService,
                tileSetTemplatesService,
                layersManagerService,
                tomographyDataService);

            var tomographyConfiguration = new TomographyConfiguration();
            var menuViewModel = new PluginMainMenuViewModel(
                dialogService,
                tomographyImportService,
                tomographyConfiguration);

            IMenuPopulationService menuPopulationService = serviceLocator.GetService<IMenuPopulationService>();
            // The lambda ignores its argument and builds a new PluginMainMenu on each call, but
            // every instance binds to the same menuViewModel, so all of them share one set of
            // commands.
            menuPopulationService.RegisterMenuAddon("menuBar", PluginGuidHolder.Guid, (_) =>
            {
                var menu = new PluginMainMenu();
                menu.DataContext = menuViewModel;

                return menu;
            });
        }

        /// <summary>
        /// Returns a new list on each call, naming only the TEM plugin. The same Guid is also
        /// listed for initialization below.
        /// </summary>
        public IList<Guid> PluginDependencies
        {
            get { return new List<Guid> { PluginGuidHolder.ParentTemPluginGuid }; }
        }

        public IList<Guid> InitializationDependencies
        {
            get { return new List<Guid> { PluginGuidHolder.ParentTemPluginGuid }; }
        }

        public System.Guid PluginGuid
        {
            get { return PluginGuidHolder.Guid; }
        }

        public void Close()
        {
        }

        /// <summary>
        /// Returns the first entry whose runtime type is T, or null when none matches. When several
        /// entries match, list order decides which one is returned.
        /// </summary>
        public T GetService<T>() where T : class
        {
            foreach (object obj in this.pluginList)
            {
                if (obj is T)
                {
                    return obj as T;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects every match instead of stopping at the first one, and returns an empty list,
        /// not null, when nothing matches.
        /// </summary>
        public IEnumerable<T> GetServices<T>() where T : class
        {
            var services = new List<T>();
            foreach (object obj in this.pluginList)
            {
                var service = obj as T;
                if (service != null)
                {
                    services.Add(service);
                }
            }

            return services;
        }

        #endregion

        #region IWorkflowFactory

        /// <summary>
        /// No workflows are offered: a new empty list is returned, never null.
        /// </summary>
        public IList<IWorkflow> GetWorkflows()
        {
            return new List<IWorkflow>();
        }

        /// <summary>
        /// Workflows are used in V3 to label the task list and mark various parts of the application
        /// </summary>
        /// <param name="creator"></param>
        public void InitializeWorkflows(IWorkflowCreator creator)
        {
        }

        #endregion
    }
}
