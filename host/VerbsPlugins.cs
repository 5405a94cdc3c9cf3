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
using System.Drawing;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.Cryo.AutoTemBridge.Interfaces;
using Plugin.Cryo.AutoTemBridge.Service;
using Rendario.Applications.Perseus.Base.Types;
using Cryo = Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Rendario.Common.Metadata;
using MapsPlugin.XPS;
using MapsPlugin.XPS.Manager;
using MapsPlugin.XPS.ViewModels;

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

        /// <summary>The AutoTEM client's side: prints what the bridge tells it.</summary>
        public sealed class AutoTemClient : IAutoTemBridgeServiceCallback
        {
            private int received;
            public readonly List<string> Lines = new List<string>();

            private void Add(string line)
            {
                lock (Lines) { Lines.Add(line); Console.WriteLine("  callback: " + line); }
                Interlocked.Increment(ref received);
            }

            /// <summary>Waits (up to 5 s) until count callbacks in all have come.</summary>
            public void WaitFor(int count)
            {
                for (var i = 0; i < 100 && Volatile.Read(ref received) < count; i++) Thread.Sleep(50);
            }

            public void OnProjectOpened(ProjectDefinition project) => Add($"OnProjectOpened '{project.Name}' locked {project.IsLocked} sites {project.Sites.Count}");
            public void OnProjectClosed() => Add("OnProjectClosed");
            public void OnSiteAdded(SiteDefinition site) => Add("OnSiteAdded " + Describe(site));
            public void OnSiteDeleted(Guid guid) => Add("OnSiteDeleted " + guid);
            public void OnSiteUpdated(SiteDefinition site) => Add("OnSiteUpdated " + Describe(site));
        }

        public static string Describe(SiteDefinition site) => site == null ? "(none)" :
            $"'{site.Name}' grid '{site.GridName}' {site.Status} enabled {site.Enabled} at {site.Position} ({site.CoordinateSystem})";

        /// <summary>The AutoTEM bridge as the Cryo plug-in sets it up in the host, with a project holding one grid.</summary>
        public sealed class CryoBridge
        {
            public readonly MapsHost Host = new MapsHost();
            public readonly Cryo.SiteManager Sites = new Cryo.SiteManager();
            public readonly AutoTemBridgeService Service;
            public ILayerGroup Grid;
            public TileLayer Tiles;

            public CryoBridge()
            {
                var holder = new Cryo.CryoProjectSettingsHolder(Host.Projects, Host.Configuration);
                Service = new AutoTemBridgeService(new SemManager(new Stage { IsSamplePlaneSet = true }), Host.Projects, Host.Layers,
                    Host.ImageData, Host.Viewer, Host.Configuration, Sites, new AnnotationLayerDataCache<Cryo.SiteParameters>(Cryo.PluginGuidHolder.Guid),
                    holder, new MetadataService());
            }

            /// <summary>Opens a project whose grid "Grid 1" holds a 2 x 2 tile layer (100 um tiles from the stage origin), the
            /// tiles acquired (image and metadata), and one lamella site.</summary>
            public void OpenProject(string folder)
            {
                Grid = Host.Layers.CreateLayerGroup("Grid 1");
                Tiles = Host.Layers.AddTileLayer("Grid 1 overview", Grid, 0, 0, 0.0001, 0.0001, 2, 2);
                for (var row = 0; row < 2; row++)
                    for (var column = 0; column < 2; column++)
                        AcquireTile(folder, row, column, new DateTime(2026, 1, 1, 10, row * 2 + column, 0));
                AddSite("Lamella 1", 0.00005, 0.00015);
                Host.Projects.OpenProject("Cryo grid project", folder);
            }

            private void AcquireTile(string folder, int row, int column, DateTime time)
            {
                var path = Path.Combine(folder, "LayersData", "Layer_" + Tiles.Guid, Host.ImageData.GetTileFilename(row, column, 0, 0, 0, ".tif"));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var bitmap = new Bitmap(8, 8)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Tiff);
                var metadata = new MetadataQuantified { Acquisition = new Acquisition { AcquisitionDatetime = time },
                    StagePosition = new StagePosition((column + 0.5) * 0.0001, (row + 0.5) * 0.0001, 0, 0, 0, 0) };
                File.AppendAllText(path, metadata.Serialize());
            }

            /// <summary>A lamella site drawn on the grid (the Cryo plug-in's site annotation).</summary>
            public IAnnotationLayer AddSite(string name, double x, double y)
            {
                return Host.Layers.CreateAnnotationLayer(name, Grid, new Position(Length.FromMeters(x), Length.FromMeters(y)),
                    Angle.Empty, Length.Empty, Length.Empty, Sites);
            }
        }

        /// <summary>The bridge's endpoint: net.tcp on this machine (the port is the setting).</summary>
        public static Binding BridgeBinding() =>
            new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap11WSAddressing10, System.Text.Encoding.UTF8),
                new TcpTransportBindingElement { TransferMode = TransferMode.Buffered });

        [Verb("cryo-bridge", "PROJECT_FOLDER [PORT]   host the AutoTEM bridge (net.tcp://127.0.0.1:PORT, default 8737), connect a client and run its calls")]
        static int CryoBridgeVerb(string[] args)
        {
            var folder = Path.GetFullPath(args[0]);
            var port = args.Length > 1 ? int.Parse(args[1]) : 8737;
            var bridge = new CryoBridge();
            bridge.OpenProject(folder);

            var address = $"net.tcp://127.0.0.1:{port}/AutoTemBridge";
            var serviceHost = new ServiceHost(bridge.Service);
            serviceHost.AddServiceEndpoint(typeof(IAutoTemBridgeService), BridgeBinding(), address);
            serviceHost.Open();
            Console.WriteLine("bridge listening on " + address);
            bridge.Service.ClientConnected += (s, e) => Console.WriteLine("service: client connected " + e.ClientName);
            bridge.Service.ClientDisconnected += (s, e) => Console.WriteLine("service: client disconnected " + e.ClientName);

            var client = new AutoTemClient();
            var factory = new DuplexChannelFactory<IAutoTemBridgeService>(new InstanceContext(client), BridgeBinding(), new EndpointAddress(address));
            var bridgeClient = factory.CreateChannel();
            bridgeClient.Connect("AutoTEM");

            var project = bridgeClient.GetProject();
            Console.WriteLine($"GetProject: '{project.Name}' locked {project.IsLocked} sites {project.Sites.Count}");
            bridgeClient.SetProjectLocked(true);
            Console.WriteLine("SetProjectLocked(true); IsProjectLocked: " + bridgeClient.IsProjectLocked());
            Console.WriteLine("GetProjectPath: " + bridgeClient.GetProjectPath());
            foreach (var site in bridgeClient.GetAllSites()) Console.WriteLine("GetAllSites: " + Describe(site));

            Console.WriteLine("host: a second site is drawn on the grid");
            var second = bridge.AddSite("Lamella 2", 0.00015, 0.00005);
            client.WaitFor(1);
            var first = bridgeClient.GetAllSites().First(s => s.Name == "Lamella 1");
            bridgeClient.SetSiteStatus(first.Guid, ELamellaStatus.InProgress);
            bridgeClient.SetSiteMillingPosition(first.Guid, new Rendario.Applications.SAL.Position(0.00005, 0.000151, 0, 0, 0.2, 0));
            bridgeClient.SetSiteEnabled(second.Guid, false);
            Console.WriteLine("client: status, milling position and enabled set; GetSite: " + Describe(bridgeClient.GetSite(first.Guid)));
            Console.WriteLine("host: the second site is renamed");
            ((Layer)second).DisplayName = "Lamella 2b";
            client.WaitFor(2);
            foreach (var site in bridgeClient.GetAllSites()) Console.WriteLine("GetAllSites: " + Describe(site));

            var image = bridgeClient.GetSiteImageData(first.Guid);
            Console.WriteLine($"GetSiteImageData: position in tile ({image.NormalizedXPos:0.###}, {image.NormalizedYPos:0.###}), metadata {image.Metadata.Length} characters, acquired " +
                              new MetadataService().GetImageMetadata<MetadataQuantified>(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(image.Metadata))).Acquisition.AcquisitionDatetime);
            using (var stream = bridgeClient.GetSiteImageStream(first.Guid))
            {
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                Console.WriteLine($"GetSiteImageStream: {bytes.Length} bytes");
            }

            Console.WriteLine("GetSiteMetadataPath: " + bridgeClient.GetSiteMetadataPath(first.Guid));
            var unknown = Guid.NewGuid();
            Console.WriteLine("GetSite(unknown site): " + Describe(bridgeClient.GetSite(unknown)));
            // Mono's duplex WCF client cannot read a fault back (the call never returns), so the call that faults is
            // made on the service itself, as the WCF dispatcher makes it.
            try
            {
                bridge.Service.SetSiteStatus(unknown, ELamellaStatus.Failed);
            }
            catch (FaultException<SiteNotFoundFault> fault)
            {
                Console.WriteLine($"SetSiteStatus(unknown site): fault SiteNotFoundFault {fault.Detail.Guid}");
            }

            Console.WriteLine("host: the project is opened again");
            bridge.Host.Projects.OpenProject("Cryo grid project", folder);
            client.WaitFor(4);
            bridgeClient.Disconnect("AutoTEM");
            // Mono's duplex channel does not finish a graceful close (it times out): the client drops its channel.
            ((IClientChannel)bridgeClient).Abort();
            serviceHost.Close();
            return 0;
        }

        private static (MapsHost Host, XpsPlugin Xps) StartXps(string projectFolder)
        {
            var host = new MapsHost();
            var xps = host.LoadPlugins(typeof(XpsPlugin)).OfType<XpsPlugin>().Single();
            host.Projects.OpenProject("XPS project", Path.GetFullPath(projectFolder));
            Console.WriteLine($"plugin: {xps.DisplayName} {xps.PluginGuid}; workflows offered: {string.Join(", ", xps.GetWorkflows().Select(w => w.DisplayName))}");
            return (host, xps);
        }

        [Verb("xps-init", "PROJECT_FOLDER   initialise the XPS plug-in and show its menus' and toolbar's state")]
        static int XpsInit(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            Console.WriteLine($"toolbar 'Import XPS data': visible {xps.Toolbar.IsImportXpsDataVisible}, enabled {xps.Toolbar.IsImportXpsDataEnabled} (licence option XpsViewer)");
            Console.WriteLine($"main menu 'Export': visible {xps.MainMenu.ExportCommandVisible}, enabled {xps.MainMenu.ExportCommand.CanExecute(null)}");
            Console.WriteLine($"main menu 'Initialize Holder': visible {xps.MainMenu.InitializeHolderCommandVisible}, enabled {xps.MainMenu.InitializeHolderCommand.CanExecute(null)}");
            return 0;
        }

        [Verb("xps-import", "PROJECT_FOLDER FILE   toolbar 'Import XPS data' with FILE picked (refused without the XpsViewer licence option)")]
        static int XpsImport(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            return XpsImport(host, xps, Path.GetFullPath(args[1]));
        }

        /// <summary>The toolbar button is enabled only while the licence option is activated; the host clicks it only then.</summary>
        public static int XpsImport(MapsHost host, XpsPlugin xps, string file)
        {
            if (!xps.Toolbar.IsImportXpsDataEnabled)
            {
                Console.WriteLine($"Import XPS data refused: licence option XpsViewer is not activated ({host.Licenses.NotValidErrorMessage})");
                return 1;
            }

            host.Dialogs.FilesToOpen.Enqueue(file);
            xps.Toolbar.ImportXpsDataCommand.Execute(null);
            foreach (var layer in host.Layers.GetAllLayers()) Console.WriteLine("layer: " + layer);
            foreach (var init in host.Workflows.HolderInitializations)
                Console.WriteLine($"holder initialization started by {init.PluginGuid} with {init.FiducialSourceInfos.Count} fiducials (continue with holder alignment: {init.ContinueWithHolderAlignment})");
            return 0;
        }

        [Verb("xps-peaks", "PROJECT_FOLDER PEAKS_FILE   an XPS point's panel > Show peak table (PEAKS_FILE relative to the project folder)")]
        static int XpsPeaks(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            var layer = host.Layers.AddAnnotationLayer("XPS point 1", PluginGuidHolder.Guid, new Position(Length.FromMeters(0.001), Length.FromMeters(0.002)));
            var parameters = new AnnotationLayerDataCache<XpsDataParameters>(PluginGuidHolder.Guid).GetOrCreateParameters(layer);
            parameters.Technique = "XPS point";
            parameters.PeaksPathInProject = args[1];
            var panel = (XpsDataViewModel)xps.CreateLayerViewModel(layer);
            Console.WriteLine($"panel of '{layer.DisplayName}': {panel.Technique}; 'Show peak table' enabled {panel.ShowPeakTableCommand.CanExecute(null)}");
            panel.ShowPeakTableCommand.Execute(null);
            var window = (PeakTableWindowViewModel)host.Dialogs.Dialogs.Last();
            Console.WriteLine($"dialog '{window.Title}' (modal {window.IsModal}):");
            var table = window.PeakTable.DataTable;
            Console.WriteLine("  " + string.Join(" | ", table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName)));
            foreach (System.Data.DataRow row in table.Rows) Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
            return 0;
        }

        [Verb("xps-export", "PROJECT_FOLDER   main menu 'Export': start the XPS export workflow over the project's layers")]
        static int XpsExport(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            host.Layers.AddImageLayer("Snap map C1s", "snapmap_c1s.tif");
            host.Layers.AddAnnotationLayer("XPS point 1", PluginGuidHolder.Guid, new Position(Length.FromMeters(0.001), Length.FromMeters(0.002)));
            var workflow = (ExportWorkflow)xps.GetWorkflows().Single();
            var step = new ExportWorkflowStepViewModel((ExportWorkflowStep)workflow.Steps[0]);
            Console.WriteLine("Export enabled: " + xps.MainMenu.ExportCommand.CanExecute(null));
            xps.MainMenu.ExportCommand.Execute(null);
            Console.WriteLine($"current workflow: {host.Workflows.CurrentWorkflow?.DisplayName}; Export enabled: {xps.MainMenu.ExportCommand.CanExecute(null)}");
            foreach (var layer in step.Layers)
                Console.WriteLine($"  step '{workflow.Steps[0].DisplayName}': {layer.Name} export as {layer.ExportType} (of {string.Join(", ", layer.AvailableExportTypes)}) selected {layer.IsSelected}");
            step.SelectedLayer = step.Layers.Last();
            step.SelectedLayer.IsSelected = true;
            step.CenterOnSelection();
            Console.WriteLine($"selected: {host.Selection.CurrentLayer?.DisplayName}; viewer centred on: {string.Join(", ", host.Viewer.CenteredOn.Select(l => l.DisplayName))}");
            host.Layers.AddImageLayer("Snap map O1s", "snapmap_o1s.tif");
            Console.WriteLine("layer added while exporting; step lists: " + string.Join(", ", step.Layers.Select(l => l.Name)));
            return 0;
        }

        [Verb("xps-settings", "ENABLED(true|false)   the XPS settings tab: import the settings, set 'enabled', apply (twice)")]
        static int XpsSettingsVerb(string[] args)
        {
            var host = new MapsHost();
            var xps = host.LoadPlugins(typeof(XpsPlugin)).OfType<XpsPlugin>().Single();
            var tab = xps.SettingsTab;
            tab.ImportSettings();
            Console.WriteLine($"settings tab: enabled {tab.XpsIsEnabled}, dirty {tab.IsDirty}, valid {tab.IsValid}");
            tab.XpsIsEnabled = bool.Parse(args[0]);
            Console.WriteLine($"set enabled {tab.XpsIsEnabled}: dirty {tab.IsDirty}");
            Console.WriteLine($"apply: {tab.Apply()}; stored enabled {xps.Settings.Enabled}; dirty {tab.IsDirty}");
            Console.WriteLine($"apply again: {tab.Apply()}");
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
