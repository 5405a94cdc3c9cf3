using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Maps.Common.Services;
using Maps.Host.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels.Messaging;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Tomography = Rendario.Applications.Perseus.Plugin.Tomography.Plugin;

namespace Host
{
    /// <summary>
    /// The Maps host's part for the plug-ins (020, 025, 030, 031): it builds its services (stand-ins in stubs/),
    /// loads the plug-ins through MEF, initializes them and runs their commands as the host's menus and
    /// toolbars would. WPF does not run here: a registered menu's view is not built; its commands are reached
    /// through the view model the plug-in gave it.
    /// </summary>
    public static class VerbsPlugins
    {
        /// <summary>The host's services, as Maps offers them to plug-ins.</summary>
        public sealed class MapsHost
        {
            public readonly ServiceLocator Locator = new ServiceLocator();
            public readonly DialogService Dialogs = new DialogService();
            public readonly LayersManagerService Layers = new LayersManagerService();
            public readonly ProjectManagerService Projects = new ProjectManagerService();
            public readonly MenuPopulationService Menus = new MenuPopulationService();
            public readonly SelectionService Selection = new SelectionService();
            public readonly HolderService Holder = new HolderService();
            public readonly WorkflowService Workflows = new WorkflowService();
            public readonly TileSetTemplatesService Templates = new TileSetTemplatesService();
            public readonly DispatcherService Dispatcher = new DispatcherService();
            public readonly LicenseService Licenses = new LicenseService();
            public readonly EventAggregator Events = new EventAggregator();
            public readonly ConfigurationProvider Configuration;
            public readonly ApplicationService Application;
            public readonly ViewerService Viewer;
            public readonly ImageDataService ImageData;

            public MapsHost(ITemMicroscopeManager temMicroscopeManager = null)
            {
                Configuration = new ConfigurationProvider(Projects);
                Application = new ApplicationService(Projects);
                Viewer = new ViewerService(Layers);
                ImageData = new ImageDataService(Layers, Configuration);
                foreach (var service in new object[] { Dialogs, Layers, Projects, Menus, Selection, Holder, Workflows, Templates,
                             Dispatcher, Licenses, Events, Configuration, Application, Viewer, ImageData })
                {
                    Locator.Add(service);
                }

                if (temMicroscopeManager != null)
                {
                    Locator.Add(temMicroscopeManager);
                }

                Events.Subscribe(new DataImportHandler(Dialogs, Layers));
                MapsServices.Resolver = Locator.GetService;
            }

            /// <summary>Finds the plug-ins through MEF (their [InheritedExport]/[Export] of IPluginFactory) and initializes
            /// them in dependency order; a plug-in whose dependencies are not loaded is initialized after the others.</summary>
            public List<IPluginFactory> LoadPlugins(params Type[] pluginTypes)
            {
                var container = new CompositionContainer(new TypeCatalog(pluginTypes));
                var plugins = container.GetExportedValues<IPluginFactory>().Distinct().ToList();
                var loaded = new HashSet<Guid>(plugins.OfType<IPluginDescriptor>().Select(p => p.PluginGuid));
                foreach (var plugin in plugins.OrderBy(p => (p as IPluginDependencies)?.InitializationDependencies.Count(loaded.Contains) ?? 0))
                {
                    plugin.Initialize(Locator);
                }

                return plugins;
            }

            /// <summary>The view model a registered menu add-on binds its view to (the creation method's captured data context).</summary>
            public T MenuViewModel<T>(string menuName, Guid pluginGuid) where T : class
            {
                if (!Menus.Addons.TryGetValue((menuName, pluginGuid), out var creationMethod))
                {
                    return null;
                }

                return creationMethod.Target?.GetType().GetFields().Select(f => f.GetValue(creationMethod.Target)).OfType<T>().FirstOrDefault();
            }

            public void PrintMessages()
            {
                foreach (var message in Dialogs.Messages) Console.WriteLine("message: " + message);
            }
        }

        private static MapsHost StartTomography(bool connected, string presetFolder = null)
        {
            var host = new MapsHost(new TemMicroscopeManager(new Microscope(presetFolder ?? "."), connected));
            var plugins = host.LoadPlugins(typeof(Tomography.TomographyPlugin));
            foreach (var plugin in plugins.OfType<IPluginDescriptor>())
                Console.WriteLine($"plugin: {plugin.DisplayName} {plugin.PluginGuid} (TEM microscope manager connected: {connected})");
            Console.WriteLine($"menu add-ons registered: {host.Menus.Addons.Count}");
            foreach (var addon in host.Menus.Addons.Keys)
                Console.WriteLine($"  menu '{addon.MenuName}' from plugin {addon.PluginGuid}");
            return host;
        }

        private static Tomography.ViewModels.PluginMainMenuViewModel TomographyMenu(MapsHost host)
        {
            var menu = host.MenuViewModel<Tomography.ViewModels.PluginMainMenuViewModel>("menuBar", Tomography.PluginGuidHolder.Guid);
            if (menu == null) throw new InvalidOperationException("the Tomography plug-in registered no menu");
            return menu;
        }

        [Verb("tomo-batch", "FILE.xml   Tomography > Import Tomography Batch Position List... with FILE picked in the file prompt")]
        static int TomoBatch(string[] args)
        {
            var host = StartTomography(true);
            var menu = TomographyMenu(host);
            Console.WriteLine($"menu item 'Import Tomography Batch Position List...' visible: {menu.EnableBatchPositionsImport}");
            host.Dialogs.FilesToOpen.Enqueue(Path.GetFullPath(args[0]));
            menu.ImportTomographyBatchPositionsCommand.Execute(null);
            host.PrintMessages();
            var data = new Tomography.Manager.TomographyDataService();
            foreach (var root in host.Layers.GetRootLayerGroups()) PrintTomographyLayer(host, data, root, "");
            return host.Dialogs.Messages.Count == 0 ? 0 : 1;
        }

        private static void PrintTomographyLayer(MapsHost host, Tomography.Manager.TomographyDataService data, ILayer layer, string indent)
        {
            switch (layer)
            {
                case AnnotationLayer area:
                    var a = data.GetParameters(area);
                    Console.WriteLine($"{indent}area '{area.DisplayName}' colour {area.Color.Name} visible {area.Visible} at {area.Position}" +
                                      (a == null ? "" : $" | {a.TemplateAreaType} offset {a.RelativePosition}"));
                    break;
                case LayerGroup group:
                    var g = data.GetParameters(group);
                    Console.WriteLine($"{indent}group '{group.DisplayName}'" + (g == null ? "" :
                        $" | {g.BatchPositionStatus} {g.InstrumentMode} stage {g.StagePosition} defocus {g.Defocus} tilt axis {g.TiltAxisAngleInDegrees} low dose {g.LowDoseEnabled} phase plate {g.UsePhasePlate} overview {g.OverviewImageName} '{g.Comment}'"));
                    foreach (var child in host.Layers.ChildrenOf(group)) PrintTomographyLayer(host, data, child, indent + "  ");
                    break;
            }
        }

        [Verb("tomo-presets", "PRESET_FOLDER   Tomography > Import Tomography Presets... from the microscope's presets (PRESET_FOLDER/Tem, PRESET_FOLDER/Stem)")]
        static int TomoPresets(string[] args)
        {
            var host = StartTomography(true, Path.GetFullPath(args[0]));
            TomographyMenu(host).ImportTomographyPresetsCommand.Execute(null);
            host.PrintMessages();
            foreach (var template in host.Templates.Templates)
            {
                var tem = (TemTemplateData)template.PluginData;
                var parameters = (TemAcquisitionParameters)tem.AcquisitionParameters;
                Console.WriteLine($"template '{template.Name}' ({template.PluginGuid}) mode {tem.Mode} spot size {parameters.SpotSize} defocus {parameters.Defocus} magnification index {parameters.Preset.Magnification.MagnificationIndex}");
            }

            return 0;
        }

        [Verb("tomo-init", "connected|disconnected   initialise the Tomography plug-in with the TEM microscope manager (dis)connected")]
        static int TomoInit(string[] args)
        {
            var connected = args.Length > 0 && args[0] == "connected";
            StartTomography(connected);
            return 0;
        }
    }
}
