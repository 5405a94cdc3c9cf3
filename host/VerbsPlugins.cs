/*
 * Drives the host's plug-ins from the command line. Each Verb method builds a MapsHost, which
 * creates the host services, registers them in one service locator and makes that locator the
 * global resolver. The host then loads plug-in types through MEF and initializes them with that
 * locator. A verb runs plug-in commands the way menus, toolbars or panels would, answering file
 * prompts through the dialog service's FilesToOpen queue and printing the messages, dialogs,
 * layers, templates or workflows that result. The cryo-bridge verb hosts the bridge service over
 * net.tcp, connects duplex clients whose callbacks are counted, and steps through project, site
 * and image calls in a fixed order.
 */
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
            /// <summary>
            /// Every service below is added to this locator by the constructor. Plug-ins receive it
            /// in Initialize, and MapsServices.Resolver points at its GetService, so a service not
            /// added here is found by neither path.
            /// </summary>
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
            /// <summary>
            /// These four take other services as constructor arguments, so they are assigned in the
            /// constructor rather than inline. Configuration must exist before ImageData, which
            /// takes it.
            /// </summary>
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
                // Registers all fifteen host services, including the four built just above, so
                // those assignments must come before this loop.
                foreach (var service in new object[] { Dialogs, Layers, Projects, Menus, Selection, Holder, Workflows, Templates,
                             Dispatcher, Licenses, Events, Configuration, Application, Viewer, ImageData })
                {
                    Locator.Add(service);
                }

                // The TEM microscope manager is optional: the Tomography start passes one, while
                // the Cryo and XPS hosts pass none, so their locator holds no such service.
                if (temMicroscopeManager != null)
                {
                    Locator.Add(temMicroscopeManager);
                }

                // Subscribed once per host; the handler works through this host's dialog and layer
                // services.
                Events.Subscribe(new DataImportHandler(Dialogs, Layers));
                // A static resolver: building another MapsHost replaces it, so anything resolving
                // through MapsServices sees only the newest host's locator.
                MapsServices.Resolver = Locator.GetService;
            }

            /// <summary>Finds the plug-ins through MEF (their [InheritedExport]/[Export] of IPluginFactory) and initializes
            /// them in dependency order; a plug-in whose dependencies are not loaded is initialized after the others.</summary>
            public List<IPluginFactory> LoadPlugins(params Type[] pluginTypes)
            {
                // A TypeCatalog holds only the given types, so MEF finds only exports declared on
                // or inherited by them; no assembly is scanned.
                var container = new CompositionContainer(new TypeCatalog(pluginTypes));
                // Distinct keeps a plug-in object that appears under more than one export from
                // being initialized twice. No exports give an empty list and no Initialize calls.
                var plugins = container.GetExportedValues<IPluginFactory>().Distinct().ToList();
                // GUIDs of the loaded plug-ins that describe themselves; a dependency on any GUID
                // outside this set counts as zero in the ordering below.
                var loaded = new HashSet<Guid>(plugins.OfType<IPluginDescriptor>().Select(p => p.PluginGuid));
                // Sorts ascending by how many of a plug-in's dependencies are among the loaded
                // ones. A plug-in with two loaded dependencies comes after one with a single
                // loaded dependency, and one with none comes first. This is a count, not a
                // topological sort; OrderBy is stable, so ties keep MEF's order.
                foreach (var plugin in plugins.OrderBy(p => (p as IPluginDependencies)?.InitializationDependencies.Count(loaded.Contains) ?? 0))
                {
                    // Each plug-in is initialized once, with this host's locator, in the order
                    // computed above.
                    plugin.Initialize(Locator);
                }

                return plugins;
            }

            /// <summary>The view model a registered menu add-on binds its view to (the creation method's captured data context).</summary>
            public T MenuViewModel<T>(string menuName, Guid pluginGuid) where T : class
            {
                // Add-ons are keyed by the (menu name, plug-in GUID) pair. An unregistered pair
                // yields null rather than an exception, and TomographyMenu turns that null into an
                // error.
                if (!Menus.Addons.TryGetValue((menuName, pluginGuid), out var creationMethod))
                {
                    return null;
                }

                // Reads the creation delegate's target by reflection. When the delegate is a
                // lambda that captured a view model, its target is a closure object whose public
                // fields hold the captured variables, and the first field value of type T is
                // returned. A static method, or a closure holding no T, gives null.
                return creationMethod.Target?.GetType().GetFields().Select(f => f.GetValue(creationMethod.Target)).OfType<T>().FirstOrDefault();
            }

            public void PrintMessages()
            {
                // Prints every message the dialog service has recorded since the host was built,
                // since the list is never cleared here.
                foreach (var message in Dialogs.Messages) Console.WriteLine("message: " + message);
            }
        }

        private static MapsHost StartTomography(bool connected, string presetFolder = null)
        {
            // The Microscope is rooted at presetFolder, or at the current directory when none is
            // given. The manager reports the given connection state, and only the Tomography
            // plug-in is loaded.
            var host = new MapsHost(new TemMicroscopeManager(new Microscope(presetFolder ?? "."), connected));
            var plugins = host.LoadPlugins(typeof(Tomography.TomographyPlugin));
            foreach (var plugin in plugins.OfType<IPluginDescriptor>())
                Console.WriteLine($"plugin: {plugin.DisplayName} {plugin.PluginGuid} (TEM microscope manager connected: {connected})");
            // Printing the registered add-ons after loading shows what Initialize registered;
            // TomographyMenu looks up one of them.
            Console.WriteLine($"menu add-ons registered: {host.Menus.Addons.Count}");
            foreach (var addon in host.Menus.Addons.Keys)
                Console.WriteLine($"  menu '{addon.MenuName}' from plugin {addon.PluginGuid}");
            return host;
        }

        private static Tomography.ViewModels.PluginMainMenuViewModel TomographyMenu(MapsHost host)
        {
            // Looks up the menu-bar add-on the plug-in registered under its own GUID and pulls its
            // view model out of the creation delegate.
            var menu = host.MenuViewModel<Tomography.ViewModels.PluginMainMenuViewModel>("menuBar", Tomography.PluginGuidHolder.Guid);
            if (menu == null) throw new InvalidOperationException("the Tomography plug-in registered no menu");
            return menu;
        }

        [Verb("tomo-batch", "FILE.xml   Tomography > Import Tomography Batch Position List... with FILE picked in the file prompt")]
        static int TomoBatch(string[] args)
        {
            // Started with the manager connected; whether the batch import item shows is read from
            // the menu view model's EnableBatchPositionsImport.
            var host = StartTomography(true);
            var menu = TomographyMenu(host);
            Console.WriteLine($"menu item 'Import Tomography Batch Position List...' visible: {menu.EnableBatchPositionsImport}");
            // A hidden item cannot be clicked, so the verb stops with exit code 1 instead of
            // executing the command behind it.
            if (!menu.EnableBatchPositionsImport)
            {
                Console.WriteLine("the menu item is hidden: not run");
                return 1;
            }

            // The dialog service answers the command's file prompt by dequeuing this path. It is
            // made absolute first, so the prompt gets the same file whatever the working
            // directory.
            host.Dialogs.FilesToOpen.Enqueue(Path.GetFullPath(args[0]));
            menu.ImportTomographyBatchPositionsCommand.Execute(null);
            host.PrintMessages();
            // A separate data service reads the Tomography parameters stored on each layer for
            // printing.
            var data = new Tomography.Manager.TomographyDataService();
            foreach (var root in host.Layers.GetRootLayerGroups()) PrintTomographyLayer(host, data, root, "");
            // Exit code 0 only when no message was recorded at all; any message, including one
            // raised during loading, counts as failure.
            return host.Dialogs.Messages.Count == 0 ? 0 : 1;
        }

        private static void PrintTomographyLayer(MapsHost host, Tomography.Manager.TomographyDataService data, ILayer layer, string indent)
        {
            // Annotation layers print their area parameters, and layer groups print their batch
            // position parameters and then recurse into their children two spaces deeper. Any
            // other layer type prints nothing.
            switch (layer)
            {
                case AnnotationLayer area:
                    // A layer without Tomography data gets null here and prints without the
                    // parameter suffix.
                    var a = data.GetParameters(area);
                    Console.WriteLine($"{indent}area '{area.DisplayName}' colour {area.Color.Name} visible {area.Visible} at {area.Position}" +
                                      (a == null ? "" : $" | {a.TemplateAreaType} offset {a.RelativePosition}"));
                    break;
                case LayerGroup group:
                    var g = data.GetParameters(group);
                    Console.WriteLine($"{indent}group '{group.DisplayName}'" + (g == null ? "" :
                        $" | {g.BatchPositionStatus} {g.InstrumentMode} stage {g.StagePosition} defocus {g.Defocus} tilt axis {g.TiltAxisAngleInDegrees} low dose {g.LowDoseEnabled} phase plate {g.UsePhasePlate} overview {g.OverviewImageName} '{g.Comment}'"));
                    // Children come from the layer service rather than the group object, so the
                    // printed tree is the one the host's layer manager holds.
                    foreach (var child in host.Layers.ChildrenOf(group)) PrintTomographyLayer(host, data, child, indent + "  ");
                    break;
            }
        }

        [Verb("tomo-presets", "PRESET_FOLDER   Tomography > Import Tomography Presets... from the microscope's presets (PRESET_FOLDER/Tem, PRESET_FOLDER/Stem)")]
        static int TomoPresets(string[] args)
        {
            // The preset folder is made absolute before it roots the Microscope that the import
            // command reads from.
            var host = StartTomography(true, Path.GetFullPath(args[0]));
            TomographyMenu(host).ImportTomographyPresetsCommand.Execute(null);
            host.PrintMessages();
            // Prints every template the template service holds after the import.
            foreach (var template in host.Templates.Templates)
            {
                // The casts require each template's plug-in data to be TEM template data with TEM
                // acquisition parameters; any other kind ends the verb with InvalidCastException.
                var tem = (TemTemplateData)template.PluginData;
                var parameters = (TemAcquisitionParameters)tem.AcquisitionParameters;
                Console.WriteLine($"template '{template.Name}' ({template.PluginGuid}) mode {tem.Mode} spot size {parameters.SpotSize} defocus {parameters.Defocus} magnification index {parameters.Preset.Magnification.MagnificationIndex}");
            }

            // Returns 0 even when messages were printed, unlike tomo-batch.
            return 0;
        }

        /// <summary>The AutoTEM client's side: prints what the bridge tells it.</summary>
        public sealed class AutoTemClient : IAutoTemBridgeServiceCallback
        {
            private readonly string label;
            /// <summary>
            /// Running count of callbacks: callback threads raise it with Interlocked while WaitFor
            /// reads it with Volatile.
            /// </summary>
            private int received;
            public readonly List<string> Lines = new List<string>();

            public AutoTemClient(string label = "callback")
            {
                this.label = label;
            }

            private void Add(string line)
            {
                // Callbacks can arrive on different threads, so storing and printing happen under
                // one lock, which keeps each line whole and Lines in arrival order.
                lock (Lines) { Lines.Add(line); Console.WriteLine($"  {label}: {line}"); }
                // The count is raised after the line is stored, so a waiter that sees the new
                // count also finds the line in Lines.
                Interlocked.Increment(ref received);
            }

            /// <summary>Waits (up to 5 s) until count callbacks in all have come.</summary>
            public void WaitFor(int count)
            {
                // Polls every 50 ms for at most 100 rounds, about 5 s. It returns silently on
                // timeout, so the caller cannot tell a late callback from one that arrived. count
                // is a total since construction, so callers pass a running sum.
                for (var i = 0; i < 100 && Volatile.Read(ref received) < count; i++) Thread.Sleep(50);
            }

            /// <summary>
            /// Each callback only formats one line and passes it to Add, so each raises by one the
            /// count that WaitFor watches.
            /// </summary>
            public void OnProjectOpened(ProjectDefinition project) => Add($"OnProjectOpened '{project.Name}' locked {project.IsLocked} sites {project.Sites.Count}");
            public void OnProjectClosed() => Add("OnProjectClosed");
            public void OnSiteAdded(SiteDefinition site) => Add("OnSiteAdded " + Describe(site));
            public void OnSiteDeleted(Guid guid) => Add("OnSiteDeleted " + guid);
            public void OnSiteUpdated(SiteDefinition site) => Add("OnSiteUpdated " + Describe(site));
        }

        /// <summary>
        /// Null prints as (none), so a lookup that returns no site still prints a line.
        /// </summary>
        public static string Describe(SiteDefinition site) => site == null ? "(none)" :
            $"'{site.Name}' grid '{site.GridName}' {site.Status} enabled {site.Enabled} at {site.Position} ({site.CoordinateSystem})";

        /// <summary>The AutoTEM bridge as the Cryo plug-in sets it up in the host, with a project holding one grid.</summary>
        public sealed class CryoBridge
        {
            /// <summary>
            /// A host with no TEM microscope manager; building it also points the static resolver
            /// at this host's locator.
            /// </summary>
            public readonly MapsHost Host = new MapsHost();
            /// <summary>
            /// One site manager is shared: it is given to the bridge service and passed with every
            /// site AddSite draws.
            /// </summary>
            public readonly Cryo.SiteManager Sites = new Cryo.SiteManager();
            public readonly AutoTemBridgeService Service;
            public ILayerGroup Grid;
            public TileLayer Tiles;

            public CryoBridge()
            {
                // The settings holder reads project settings from the same project and
                // configuration services the bridge is given.
                var holder = new Cryo.CryoProjectSettingsHolder(Host.Projects, Host.Configuration);
                // The stage is flagged with its sample plane set and wrapped in a SemManager. The
                // site parameter cache is keyed by the Cryo plug-in's GUID, the same key
                // Parameters uses.
                Service = new AutoTemBridgeService(new SemManager(new Stage { IsSamplePlaneSet = true }), Host.Projects, Host.Layers,
                    Host.ImageData, Host.Viewer, Host.Configuration, Sites, new AnnotationLayerDataCache<Cryo.SiteParameters>(Cryo.PluginGuidHolder.Guid),
                    holder, new MetadataService());
            }

            /// <summary>Opens a project whose grid "Grid 1" holds a 2 x 2 tile layer (100 um tiles from the stage origin), the
            /// tiles acquired (image and metadata), and the lamella sites given (name, x, y in metres; by default one).</summary>
            public void OpenProject(string folder, IEnumerable<(string Name, double X, double Y)> sites = null)
            {
                // Layers are created before the project opens, so the open notification already
                // finds the grid, tiles and sites in place.
                LoadProject(folder, sites);
                Host.Projects.OpenProject("Cryo grid project", folder);
            }

            /// <summary>The project's layers, as the host loads them before it tells the plug-ins the project is open.</summary>
            public void LoadProject(string folder, IEnumerable<(string Name, double X, double Y)> sites = null)
            {
                // Grid and Tiles are reassigned; a second call on one bridge adds another grid,
                // and the first one stays in the layer service.
                Grid = Host.Layers.CreateLayerGroup("Grid 1");
                // Origin (0, 0), tiles 0.0001 m by 0.0001 m, 2 by 2, so the tiles cover 0 to
                // 0.0002 m on each axis.
                Tiles = Host.Layers.AddTileLayer("Grid 1 overview", Grid, 0, 0, 0.0001, 0.0001, 2, 2);
                for (var row = 0; row < 2; row++)
                    for (var column = 0; column < 2; column++)
                        AcquireTile(folder, row, column, new DateTime(2026, 1, 1, 10, row * 2 + column, 0));
                // Without a list, one site named Lamella 1 is drawn at x 0.00005 m, y 0.00015 m,
                // which falls in column 0, row 1 of the tiles above. An empty list draws no site.
                foreach (var site in sites ?? new[] { ("Lamella 1", 0.00005, 0.00015) }) AddSite(site.Name, site.X, site.Y);
            }

            /// <summary>The Cryo plug-in's parameters of a site (status, milling position, timeline).</summary>
            public Cryo.SiteParameters Parameters(ILayer site) =>
                new AnnotationLayerDataCache<Cryo.SiteParameters>(Cryo.PluginGuidHolder.Guid).GetParameters(site);

            private void AcquireTile(string folder, int row, int column, DateTime time)
            {
                // The tile file goes under LayersData/Layer_<tile layer GUID> in the project
                // folder, with the file name the image data service gives for that row and column.
                var path = Path.Combine(folder, "LayersData", "Layer_" + Tiles.Guid, Host.ImageData.GetTileFilename(row, column, 0, 0, 0, ".tif"));
                // Creates the layer folder for the first tile; later tiles find it already there.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A blank 8 by 8 bitmap, saved as TIFF, gives each tile a real image file.
                using (var bitmap = new Bitmap(8, 8)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Tiff);
                // The stage position is the tile's centre: column 1 gives x = (1 + 0.5) * 0.0001 =
                // 0.00015 m, and row 0 gives y = 0.00005 m.
                var metadata = new MetadataQuantified { Acquisition = new Acquisition { AcquisitionDatetime = time },
                    StagePosition = new StagePosition((column + 0.5) * 0.0001, (row + 0.5) * 0.0001, 0, 0, 0, 0) };
                // The serialized metadata is appended to the end of the TIFF file itself, not
                // written to a separate file.
                File.AppendAllText(path, metadata.Serialize());
            }

            /// <summary>A lamella site drawn on the grid (the Cryo plug-in's site annotation).</summary>
            public IAnnotationLayer AddSite(string name, double x, double y)
            {
                // The position is in metres, with an empty angle and sizes. The annotation is
                // created with the site manager shared with the bridge service.
                return Host.Layers.CreateAnnotationLayer(name, Grid, new Position(Length.FromMeters(x), Length.FromMeters(y)),
                    Angle.Empty, Length.Empty, Length.Empty, Sites);
            }
        }

        /// <summary>The bridge's endpoint: net.tcp on this machine (the port is the setting).</summary>
        public static Binding BridgeBinding() =>
            new CustomBinding(new TextMessageEncodingBindingElement(MessageVersion.Soap11WSAddressing10, System.Text.Encoding.UTF8),
                new TcpTransportBindingElement { TransferMode = TransferMode.Buffered });

        /// <summary>Lamella sites from a text file: a header line, then one site a line: NAME,X,Y (stage metres).</summary>
        private static List<(string Name, double X, double Y)> ReadSites(string file) =>
            File.ReadAllLines(file).Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Split(','))
                .Select(f => (f[0].Trim(), double.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture))).ToList();

        /// <summary>Mono's duplex WCF client cannot read a fault back (the call never returns), so a call that faults is made
        /// on the service itself, as the WCF dispatcher makes it.</summary>
        private static void OnService(string call, Func<string> action)
        {
            // Only FaultException is caught and printed; any other exception propagates to the
            // verb.
            try
            {
                Console.WriteLine($"{call}: {action()}");
            }
            catch (FaultException e)
            {
                // The fault detail is read by reflection, so any FaultException<T> is handled
                // without naming T. The detail's type name and any Guid property on it identify
                // the fault.
                var detail = e.GetType().GetProperty("Detail")?.GetValue(e);
                var guid = detail?.GetType().GetProperty("Guid")?.GetValue(detail);
                // With no detail, the exception message is printed instead.
                Console.WriteLine($"{call}: fault {detail?.GetType().Name ?? e.Message}" + (guid == null ? "" : " " + guid));
            }
        }

        [Verb("cryo-bridge", "PROJECT_FOLDER [PORT] [--sites FILE]   host the AutoTEM bridge (net.tcp://127.0.0.1:PORT, default 8737), connect a client and run its calls (sites: NAME,X,Y a line)")]
        static int CryoBridgeVerb(string[] args)
        {
            // args[0] is required; an empty argument list throws before anything is hosted.
            var folder = Path.GetFullPath(args[0]);
            // --sites may appear anywhere after the folder and must be followed by a file name; as
            // the last argument, args[sitesAt + 1] throws IndexOutOfRangeException.
            var sitesAt = Array.IndexOf(args, "--sites");
            var sites = sitesAt < 0 ? null : ReadSites(args[sitesAt + 1]);
            // The port is args[1] only when that is not --sites: "F 9000" uses 9000, while "F
            // --sites S" uses 8737.
            var port = args.Length > 1 && args[1] != "--sites" ? int.Parse(args[1]) : 8737;
            var bridge = new CryoBridge();
            // Layers are loaded but the project is not opened yet, so the first calls below run
            // with no open project.
            bridge.LoadProject(folder, sites);

            var address = $"net.tcp://127.0.0.1:{port}/AutoTemBridge";
            // Handing ServiceHost an instance makes every connection talk to this one object; WCF
            // requires such a service to be in single-instance mode.
            var serviceHost = new ServiceHost(bridge.Service);
            serviceHost.AddServiceEndpoint(typeof(IAutoTemBridgeService), BridgeBinding(), address);
            serviceHost.Open();
            Console.WriteLine("bridge listening on " + address);
            // The handlers are attached before any client connects, so no connect event is missed.
            bridge.Service.ClientConnected += (s, e) => Console.WriteLine("service: client connected " + e.ClientName);
            bridge.Service.ClientDisconnected += (s, e) => Console.WriteLine("service: client disconnected " + e.ClientName);

            var client = new AutoTemClient();
            // Running total of callbacks the first client should have received; each WaitFor below
            // adds what the preceding host action should trigger.
            var callbacks = 0;
            // Callbacks reach the client object through the instance context; both ends use a
            // binding from BridgeBinding.
            var factory = new DuplexChannelFactory<IAutoTemBridgeService>(new InstanceContext(client), BridgeBinding(), new EndpointAddress(address));
            var bridgeClient = factory.CreateChannel();
            // The client registers under a name before any callback-producing host action.
            bridgeClient.Connect("AutoTEM");
            // With no project open, a null project prints as (none).
            Console.WriteLine("GetProject (no project open): " + (bridgeClient.GetProject()?.Name ?? "(none)"));
            // Made on the service object through OnService, so a fault from locking with no
            // project open is printed instead of hanging the client.
            OnService("SetProjectLocked(true) (no project open)", () => { bridge.Service.SetProjectLocked(true); return "done"; });

            Console.WriteLine("host: the project is opened");
            bridge.Host.Projects.OpenProject("Cryo grid project", folder);
            // Opening the project is awaited as two callbacks, so the expected total becomes 2.
            client.WaitFor(callbacks += 2);
            var project = bridgeClient.GetProject();
            Console.WriteLine($"GetProject: '{project.Name}' locked {project.IsLocked} sites {project.Sites.Count}");
            bridgeClient.SetProjectLocked(true);
            Console.WriteLine("SetProjectLocked(true); IsProjectLocked: " + bridgeClient.IsProjectLocked());
            Console.WriteLine("GetProjectPath: " + bridgeClient.GetProjectPath());
            foreach (var site in bridgeClient.GetAllSites()) Console.WriteLine("GetAllSites: " + Describe(site));
            // Collects the sites whose image data came back without a fault; the branch further
            // down uses it to choose between client calls and a service call.
            var imaged = new HashSet<Guid>();
            foreach (var site in bridgeClient.GetAllSites())
                OnService($"GetSiteImageData('{site.Name}')", () =>
                {
                    // Made on the service, so a site lying off the tiles faults without hanging
                    // the client. A site is added to imaged only when this call returns.
                    var data = bridge.Service.GetSiteImageData(site.Guid);
                    imaged.Add(site.Guid);
                    return $"position in tile ({data.NormalizedXPos:0.###}, {data.NormalizedYPos:0.###})";
                });

            Console.WriteLine("host: a site is drawn on the grid");
            // Named from the project's site count plus one and placed at (0.00015, 0.00005) m,
            // inside the tile at column 1, row 0; drawing it is awaited as one callback.
            var drawn = bridge.AddSite("Lamella " + (project.Sites.Count + 1), 0.00015, 0.00005);
            client.WaitFor(callbacks += 1);
            // The first site the bridge lists: one from the file, the default lamella, or the
            // drawn site when the file gave none.
            var first = bridgeClient.GetAllSites().First();
            bridgeClient.SetSiteStatus(first.Guid, ELamellaStatus.InProgress);
            // The milling position is the site's own position moved 0.000001 m in y, with 0.2 as
            // the fifth value; the parameters printed next show what the service stored.
            bridgeClient.SetSiteMillingPosition(first.Guid, new Rendario.Applications.SAL.Position(first.Position.X, first.Position.Y + 0.000001, 0, 0, 0.2, 0));
            // Reads the site's Cryo parameters through a fresh cache on the layer found by the
            // site's GUID; this object is changed later to trigger an update.
            var parameters = bridge.Parameters(bridge.Host.Layers.FindLayer(first.Guid));
            Console.WriteLine($"SetSiteMillingPosition('{first.Name}'): the site's milling position {parameters.LamellaPosition}; timeline: {string.Join("; ", parameters.TimelineItems.Select(t => t.Text))}");
            // Disables the drawn site through the client; no callback is awaited for this call or
            // for the status and position calls before it.
            bridgeClient.SetSiteEnabled(drawn.Guid, false);
            Console.WriteLine("client: status, milling position and enabled set; GetSite: " + Describe(bridgeClient.GetSite(first.Guid)));
            Console.WriteLine("host: the drawn site is renamed");
            ((Layer)drawn).DisplayName += "b";
            // Renaming the drawn site's layer on the host side is awaited as one update callback.
            client.WaitFor(callbacks += 1);
            Console.WriteLine($"host: '{first.Name}' is marked failed in its parameters");
            // Changing the status on the stored parameters rather than through the client is
            // awaited as one update callback.
            parameters.LamellaStatus = ELamellaStatus.Failed;
            client.WaitFor(callbacks += 1);
            Console.WriteLine("host: the drawn site's layer is removed");
            // Deleting the drawn site's layer is awaited as one callback, which brings the
            // expected total to 2 + 1 + 1 + 1 + 1 = 6.
            bridge.Host.Layers.DeleteLayer(drawn);
            client.WaitFor(callbacks += 1);
            foreach (var site in bridgeClient.GetAllSites()) Console.WriteLine("GetAllSites: " + Describe(site));

            if (!imaged.Contains(first.Guid))
            {
                // The first site has no image: it lies off the tiles, or no site came from the file and it was the drawn one,
                // whose layer is gone (a fault: made on the service).
                OnService($"GetSiteImageData('{first.Name}') " + (first.Guid == drawn.Guid ? "(removed)" : "(no image)"), () => bridge.Service.GetSiteImageData(first.Guid).Metadata);
            }
            else
            {
                // This call already returned without a fault on the service for this site, so here
                // it is made through the client.
                var image = bridgeClient.GetSiteImageData(first.Guid);
                // The metadata string is parsed back by wrapping its UTF-8 bytes in a stream,
                // which yields the acquisition time written for that tile.
                Console.WriteLine($"GetSiteImageData: position in tile ({image.NormalizedXPos:0.###}, {image.NormalizedYPos:0.###}), metadata {image.Metadata.Length} characters, acquired " +
                                  new MetadataService().GetImageMetadata<MetadataQuantified>(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(image.Metadata))).Acquisition.AcquisitionDatetime);
                using (var stream = bridgeClient.GetSiteImageStream(first.Guid))
                {
                    // The returned stream is copied to memory only to count its bytes; the using
                    // block disposes the client's stream.
                    var bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    Console.WriteLine($"GetSiteImageStream: {bytes.Length} bytes");
                }

                Console.WriteLine("GetSiteMetadataPath: " + bridgeClient.GetSiteMetadataPath(first.Guid));
            }
            // A fresh GUID that no site has.
            var unknown = Guid.NewGuid();
            // Made through the client; Describe prints (none) when it returns null.
            Console.WriteLine("GetSite(unknown site): " + Describe(bridgeClient.GetSite(unknown)));
            OnService("SetSiteStatus(unknown site)", () => { bridge.Service.SetSiteStatus(unknown, ELamellaStatus.Failed); return "done"; });

            Console.WriteLine("a second client connects under the same name");
            // A distinct label keeps the second client's callback lines apart in the output.
            var client2 = new AutoTemClient("callback to the second client");
            var bridgeClient2 = new DuplexChannelFactory<IAutoTemBridgeService>(new InstanceContext(client2), BridgeBinding(), new EndpointAddress(address)).CreateChannel();
            // Connects under the same name as the first client; the counts printed after the
            // reopen show which client callbacks reached.
            bridgeClient2.Connect("AutoTEM");
            Console.WriteLine("host: the project is opened again");
            bridge.Host.Projects.OpenProject("Cryo grid project", folder);
            // Waits for two callbacks to the second client, counted from its own zero.
            client2.WaitFor(2);
            Console.WriteLine($"callbacks to the first client: {client.Lines.Count}, to the second: {client2.Lines.Count}");
            // Only the second client disconnects through the service; the first is only aborted.
            bridgeClient2.Disconnect("AutoTEM");
            // Mono's duplex channel does not finish a graceful close (it times out): the clients drop their channels.
            ((IClientChannel)bridgeClient).Abort();
            ((IClientChannel)bridgeClient2).Abort();
            // The host is closed after both client channels are aborted.
            serviceHost.Close();
            return 0;
        }

        private static (MapsHost Host, XpsPlugin Xps) StartXps(string projectFolder)
        {
            // A host without a TEM manager. The loaded exports must include exactly one XpsPlugin,
            // or Single throws.
            var host = new MapsHost();
            var xps = host.LoadPlugins(typeof(XpsPlugin)).OfType<XpsPlugin>().Single();
            // The project is opened after Initialize, so the plug-in learns of the open through
            // the project service.
            host.Projects.OpenProject("XPS project", Path.GetFullPath(projectFolder));
            Console.WriteLine($"plugin: {xps.DisplayName} {xps.PluginGuid}; workflows offered: {string.Join(", ", xps.GetWorkflows().Select(w => w.DisplayName))}");
            return (host, xps);
        }

        [Verb("xps-init", "PROJECT_FOLDER [initialize-holder]   initialise the XPS plug-in and show its menus' and toolbar's state; main menu 'Initialize Holder'")]
        static int XpsInit(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            Console.WriteLine($"toolbar 'Import XPS data': visible {xps.Toolbar.IsImportXpsDataVisible}, enabled {xps.Toolbar.IsImportXpsDataEnabled} (licence option XpsViewer)");
            Console.WriteLine($"main menu 'Export': visible {xps.MainMenu.ExportCommandVisible}, enabled {xps.MainMenu.ExportCommand.CanExecute(null)}");
            Console.WriteLine($"main menu 'Initialize Holder': visible {xps.MainMenu.InitializeHolderCommandVisible}, enabled {xps.MainMenu.InitializeHolderCommand.CanExecute(null)}");
            // Without the initialize-holder argument, the verb only reports the states and returns
            // 0.
            if (!args.Skip(1).Contains("initialize-holder"))
            {
                return 0;
            }

            // RunCommand refuses a disabled command, so exit code 1 means Initialize Holder was
            // not enabled.
            if (!RunCommand(host, "Initialize Holder", xps.MainMenu.InitializeHolderCommand))
            {
                return 1;
            }

            // Prints each holder initialization the workflow service recorded, with the fiducials
            // the plug-in supplied and the image each comes from.
            foreach (var init in host.Workflows.HolderInitializations)
            {
                Console.WriteLine($"holder initialization started by {init.PluginGuid} (continue with holder alignment: {init.ContinueWithHolderAlignment}), fiducials:");
                foreach (var fiducial in init.FiducialSourceInfos)
                    Console.WriteLine($"  '{fiducial.FiducialInfo.Name}' {fiducial.FiducialInfo.FiducialGuid} on image {fiducial.LayerGuid}");
            }

            // Marks the holder initialized as the host would, then re-reads the menu item's state
            // to show how it follows that flag.
            host.Holder.CurrentHolderInitialized = true;
            Console.WriteLine($"host: holder initialized; 'Initialize Holder': visible {xps.MainMenu.InitializeHolderCommandVisible}, enabled {xps.MainMenu.InitializeHolderCommand.CanExecute(null)}");
            return 0;
        }

        /// <summary>The host runs a menu or panel command only while it is enabled (a disabled item cannot be clicked).</summary>
        public static bool RunCommand(MapsHost host, string name, System.Windows.Input.ICommand command)
        {
            // CanExecute(null) stands for whether the item can be clicked at all.
            if (!command.CanExecute(null))
            {
                Console.WriteLine($"'{name}' is disabled: not run");
                return false;
            }

            // Counts taken before the command let only what it adds be printed afterwards.
            var messages = host.Dialogs.Messages.Count;
            var dialogs = host.Dialogs.Dialogs.Count;
            command.Execute(null);
            // Prints "nothing shown" when neither count grew; otherwise the new messages follow
            // with newlines flattened, then the new dialogs.
            Console.WriteLine($"'{name}' run" + (host.Dialogs.Messages.Count == messages && host.Dialogs.Dialogs.Count == dialogs ? "; nothing shown" : ":"));
            foreach (var message in host.Dialogs.Messages.Skip(messages)) Console.WriteLine("  message: " + message.Replace("\n", " "));
            foreach (var dialog in host.Dialogs.Dialogs.Skip(dialogs)) PrintDialog(dialog);
            return true;
        }

        private static void PrintDialog(Maps.Plugins.Views.Services.DialogFactoryService.Dialogs.WindowViewModelBase dialog)
        {
            Console.WriteLine($"  dialog '{dialog.Title}' (modal {dialog.IsModal})");
            // Only peak table and magnified spectrum dialogs print their content; any other dialog
            // prints just its title and modality.
            switch (dialog)
            {
                case PeakTableWindowViewModel window:
                    var table = window.PeakTable.DataTable;
                    Console.WriteLine("    " + string.Join(" | ", table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName)));
                    // Each row prints its cell values in column order.
                    foreach (System.Data.DataRow row in table.Rows) Console.WriteLine("    " + string.Join(" | ", row.ItemArray));
                    break;
                case XpsDataMagnifiedViewModel magnified:
                    Console.WriteLine($"    image {Size(magnified.SpectrumImage)}");
                    // Printing the image again after Close shows what closing does to
                    // SpectrumImage.
                    magnified.Close();
                    Console.WriteLine($"    closed: image {Size(magnified.SpectrumImage)}");
                    break;
            }
        }

        /// <summary>
        /// A null image prints as none; otherwise width by height in pixels.
        /// </summary>
        private static string Size(Image image) => image == null ? "none" : $"{image.Width}x{image.Height}";

        [Verb("xps-import", "PROJECT_FOLDER FILE   toolbar 'Import XPS data' with FILE picked (refused without the XpsViewer licence option)")]
        static int XpsImport(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            return XpsImport(host, xps, Path.GetFullPath(args[1]));
        }

        /// <summary>The toolbar button is enabled only while the licence option is activated; the host clicks it only then.</summary>
        public static int XpsImport(MapsHost host, XpsPlugin xps, string file)
        {
            // The toolbar's enabled state follows the licence option, so a disabled button ends
            // the verb with exit code 1 and the licence service's message.
            if (!xps.Toolbar.IsImportXpsDataEnabled)
            {
                Console.WriteLine($"Import XPS data refused: licence option XpsViewer is not activated ({host.Licenses.NotValidErrorMessage})");
                return 1;
            }

            // The queued file answers the import command's file prompt.
            host.Dialogs.FilesToOpen.Enqueue(file);
            xps.Toolbar.ImportXpsDataCommand.Execute(null);
            // Lists every layer afterwards, including any that existed before the import.
            foreach (var layer in host.Layers.GetAllLayers()) Console.WriteLine("layer: " + layer);
            foreach (var init in host.Workflows.HolderInitializations)
                Console.WriteLine($"holder initialization started by {init.PluginGuid} with {init.FiducialSourceInfos.Count} fiducials (continue with holder alignment: {init.ContinueWithHolderAlignment})");
            return 0;
        }

        [Verb("xps-peaks", "PROJECT_FOLDER PEAKS_FILE   an XPS point's panel > Show peak table (PEAKS_FILE relative to the project folder)")]
        static int XpsPeaks(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            // An annotation layer under the plug-in's GUID at (0.001, 0.002) m.
            var layer = host.Layers.AddAnnotationLayer("XPS point 1", PluginGuidHolder.Guid, new Position(Length.FromMeters(0.001), Length.FromMeters(0.002)));
            // GetOrCreateParameters attaches fresh parameters when the layer has none; the two
            // fields set next are what the panel reads.
            var parameters = new AnnotationLayerDataCache<XpsDataParameters>(PluginGuidHolder.Guid).GetOrCreateParameters(layer);
            parameters.Technique = "XPS point";
            // The peaks path is stored as given; the verb's usage says it is taken relative to the
            // project folder.
            parameters.PeaksPathInProject = args[1];
            // The cast expects the panel of an XPS point; another panel type throws
            // InvalidCastException.
            var panel = (XpsDataViewModel)xps.CreateLayerViewModel(layer);
            Console.WriteLine($"panel of '{layer.DisplayName}': {panel.Technique}");
            return RunCommand(host, "Show peak table", panel.ShowPeakTableCommand) ? 0 : 1;
        }

        /// <summary>XPS data stored with a layer (the plug-in's DataContract): a point, a line scan or a snap map.</summary>
        private static XpsParameters ReadXpsParameters(string file)
        {
            using (var reader = System.Xml.XmlReader.Create(file))
            {
                // Tries the three data contracts in order and takes the first whose root element
                // matches the reader's. IsStartObject does not consume the element, so ReadObject
                // starts on the same element.
                var serializer = new[] { typeof(XpsDataParameters), typeof(LineScanParameters), typeof(SnapMapParameters) }
                    .Select(t => new System.Runtime.Serialization.DataContractSerializer(t)).FirstOrDefault(d => d.IsStartObject(reader));
                // When no contract matches, InvalidDataException names the file.
                return (XpsParameters)(serializer ?? throw new InvalidDataException(file + " holds no XPS point, line scan or snap map")).ReadObject(reader);
            }
        }

        /// <summary>The panel hands the session file to Process.Start; it shows an error message when that fails.</summary>
        private static void OpenSessionFile(MapsHost host, System.Windows.Input.ICommand command)
        {
            var messages = host.Dialogs.Messages.Count;
            // When the command runs and adds no message, the hand-off to the system opener is
            // reported as done.
            if (RunCommand(host, "Open session file", command) && host.Dialogs.Messages.Count == messages)
                Console.WriteLine("  the file went to the system's opener (Process.Start returned)");
        }

        [Verb("xps-panel", "PROJECT_FOLDER PARAMETERS.xml [IMAGE...]   the panel of an XPS point, line scan or snap map (its IMAGEs), and its commands")]
        static int XpsPanel(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            // The stored type decides the panel: a snap map, a line scan, or otherwise a point.
            var stored = ReadXpsParameters(args[1]);
            var name = Path.GetFileNameWithoutExtension(args[1]);
            if (stored is SnapMapParameters snapMap)
            {
                // The host's import of a snap map: an image layer per image, each holding the snap map's data.
                var images = args.Skip(2).Select(file => host.Layers.AddImageLayer(Path.GetFileNameWithoutExtension(file), Path.GetFullPath(file))).ToList();
                // Every image layer gets the same snap map parameters under the plug-in's GUID.
                images.ForEach(image => new ImageLayerDataCache<SnapMapParameters>(PluginGuidHolder.Guid).SetParameters(image, snapMap));
                // The panel is built from the first image; with no IMAGE arguments, First throws.
                var snapMapPanel = (SnapMapViewModel)xps.CreateLayerViewModel(images.First());
                Console.WriteLine($"panel of '{images[0].DisplayName}': {snapMapPanel.GetType().Name} {snapMapPanel.Technique}");
                // One image view model per layer, all tied to the same panel.
                var shown = images.Select(image => new SnapMapImageViewModel(snapMapPanel, image)).ToList();
                // Visible image names joined by commas, or none when no image is visible.
                string Visible() => string.Join(", ", images.Where(i => i.Visible).Select(i => i.DisplayName).DefaultIfEmpty("none"));
                Console.WriteLine("images: " + string.Join(", ", shown.Select(i => i.Name)) + "; visible: " + Visible());
                foreach (var image in shown)
                {
                    // Each image is activated and then deactivated; the visible list printed after
                    // each step shows how that step changes the layers' visibility.
                    image.Activate();
                    Console.WriteLine($"activate '{image.Name}': visible {Visible()}");
                    image.Deactivate();
                    Console.WriteLine($"deactivate '{image.Name}': visible {Visible()}");
                }

                OpenSessionFile(host, snapMapPanel.OpenVgpFileCommand);
                return 0;
            }

            // Point and line scan data sit on a single annotation layer at the origin.
            var layer = host.Layers.AddAnnotationLayer(name, PluginGuidHolder.Guid, new Position(Length.FromMeters(0), Length.FromMeters(0)));
            // Anything that is not a line scan is cast to point data, since the snap map case has
            // already returned.
            if (stored is LineScanParameters lineScan)
                new AnnotationLayerDataCache<LineScanParameters>(PluginGuidHolder.Guid).SetParameters(layer, lineScan);
            else
                new AnnotationLayerDataCache<XpsDataParameters>(PluginGuidHolder.Guid).SetParameters(layer, (XpsDataParameters)stored);
            var panel = xps.CreateLayerViewModel(layer);
            Console.WriteLine($"panel of '{layer.DisplayName}': {panel.GetType().Name}");
            IList<SpectrumViewModel> spectra;
            System.Windows.Input.ICommand peakTable, session;
            // Line scans show profiles and spectra, while points show spectra only. Both branches
            // fill spectra, peakTable and session, so the commands after the branch run the same
            // way.
            if (panel is LineScanViewModel scan)
            {
                Console.WriteLine($"{scan.Technique}; profiles (enabled {scan.ProfilesEnabled}): {string.Join(", ", scan.Profiles.Select(p => p.Name))}; spectra (enabled {scan.SpectraEnabled}): {string.Join(", ", scan.Spectra.Select(p => p.Name))}");
                foreach (var profile in scan.Profiles)
                {
                    // Selecting each profile in turn shows the thumbnail it loads, printed by its
                    // size.
                    scan.SelectedProfile = profile;
                    Console.WriteLine($"profile '{profile.Name}' selected: thumbnail {Size(scan.SelectedProfileThumbnail)}");
                }

                foreach (var spectrum in scan.Spectra)
                {
                    scan.SelectedSpectrum = spectrum;
                    Console.WriteLine($"spectrum '{spectrum.Name}' selected: thumbnail {Size(scan.SelectedSpectrumThumbnail)}");
                }

                // Profile magnify commands exist only in the line scan branch; spectra are
                // magnified after the branch for both kinds.
                foreach (var profile in scan.Profiles) RunCommand(host, $"{profile.Name}: magnify", profile.ShowMagnifiedCommand);
                (spectra, peakTable, session) = (scan.Spectra, scan.ShowPeakTableCommand, scan.OpenVgpFileCommand);
            }
            else
            {
                var point = (XpsDataViewModel)panel;
                Console.WriteLine($"{point.Technique}; spectra: {string.Join(", ", point.Spectra.Select(p => p.Name))}; selected '{point.SelectedSpectrum?.Name}': thumbnail {Size(point.SelectedSpectrumThumbnail)}");
                (spectra, peakTable, session) = (point.Spectra, point.ShowPeakTableCommand, point.OpenVgpFileCommand);
            }

            // Each spectrum's magnify command goes through RunCommand, so a disabled one is
            // reported and skipped.
            foreach (var spectrum in spectra) RunCommand(host, $"{spectrum.Name}: magnify", spectrum.ShowMagnifiedXpsDataCommand);
            RunCommand(host, "Show peak table", peakTable);
            OpenSessionFile(host, session);
            return 0;
        }

        [Verb("xps-export", "PROJECT_FOLDER   main menu 'Export': start the XPS export workflow over the project's layers")]
        static int XpsExport(string[] args)
        {
            var (host, xps) = StartXps(args[0]);
            // An image layer with a relative file name, which the export step lists among the
            // project's layers.
            var c1s = host.Layers.AddImageLayer("Snap map C1s", "snapmap_c1s.tif");
            host.Layers.AddAnnotationLayer("XPS point 1", PluginGuidHolder.Guid, new Position(Length.FromMeters(0.001), Length.FromMeters(0.002)));
            // The plug-in must offer exactly one workflow, the export; Single throws otherwise.
            var workflow = (ExportWorkflow)xps.GetWorkflows().Single();
            // The step view model exists before the workflow starts. The prints below show how its
            // list follows layers added during the export, removed during it, and added after it
            // ends.
            var step = new ExportWorkflowStepViewModel((ExportWorkflowStep)workflow.Steps[0]);
            Console.WriteLine("Export enabled: " + xps.MainMenu.ExportCommand.CanExecute(null));
            // Running Export makes it the current workflow; its enabled state is printed again
            // afterwards.
            xps.MainMenu.ExportCommand.Execute(null);
            Console.WriteLine($"current workflow: {host.Workflows.CurrentWorkflow?.DisplayName}; Export enabled: {xps.MainMenu.ExportCommand.CanExecute(null)}");
            foreach (var layer in step.Layers)
                Console.WriteLine($"  step '{workflow.Steps[0].DisplayName}': {layer.Name} export as {layer.ExportType} (of {string.Join(", ", layer.AvailableExportTypes)}) selected {layer.IsSelected}");
            // Selects the last listed layer, marks it for export and centres the viewer on it; the
            // result is read back from the selection and viewer services.
            step.SelectedLayer = step.Layers.Last();
            step.SelectedLayer.IsSelected = true;
            step.CenterOnSelection();
            Console.WriteLine($"selected: {host.Selection.CurrentLayer?.DisplayName}; viewer centred on: {string.Join(", ", host.Viewer.CenteredOn.Select(l => l.DisplayName))}");
            host.Layers.AddImageLayer("Snap map O1s", "snapmap_o1s.tif");
            Console.WriteLine("layer added while exporting; step lists: " + string.Join(", ", step.Layers.Select(l => l.Name)));
            host.Layers.DeleteLayer(c1s);
            Console.WriteLine("layer removed while exporting; step lists: " + string.Join(", ", step.Layers.Select(l => l.Name)));
            // Ends the workflow through the host service, then the step's list and Export's state
            // are checked again.
            host.Workflows.EndWorkflow(false);
            Console.WriteLine($"workflow ended: current workflow {host.Workflows.CurrentWorkflow?.DisplayName ?? "none"}; step lists {step.Layers.Count} layers; Export enabled: {xps.MainMenu.ExportCommand.CanExecute(null)}");
            // Added after the end, to show whether the step still follows the layer service.
            host.Layers.AddImageLayer("Snap map Si2p", "snapmap_si2p.tif");
            Console.WriteLine($"layer added after the end: step lists {step.Layers.Count} layers");
            return 0;
        }

        [Verb("xps-settings", "ENABLED(true|false)   the XPS settings tab: import the settings, set 'enabled', apply (twice)")]
        static int XpsSettingsVerb(string[] args)
        {
            var host = new MapsHost();
            var xps = host.LoadPlugins(typeof(XpsPlugin)).OfType<XpsPlugin>().Single();
            var tab = xps.SettingsTab;
            // Loads the stored settings into the tab before any edit, so dirty and valid are first
            // reported against them.
            tab.ImportSettings();
            Console.WriteLine($"settings tab: enabled {tab.XpsIsEnabled}, dirty {tab.IsDirty}, valid {tab.IsValid}");
            // bool.Parse accepts true or false in any letter case; other text throws
            // FormatException.
            tab.XpsIsEnabled = bool.Parse(args[0]);
            Console.WriteLine($"set enabled {tab.XpsIsEnabled}: dirty {tab.IsDirty}");
            // Apply's result, the stored setting and the dirty flag show the edit taking effect;
            // the second Apply shows what applying with nothing changed returns.
            Console.WriteLine($"apply: {tab.Apply()}; stored enabled {xps.Settings.Enabled}; dirty {tab.IsDirty}");
            Console.WriteLine($"apply again: {tab.Apply()}");
            return 0;
        }

        [Verb("tomo-init", "connected|disconnected   initialise the Tomography plug-in with the TEM microscope manager (dis)connected")]
        static int TomoInit(string[] args)
        {
            // Anything other than exactly "connected", including no argument, starts the manager
            // disconnected.
            var connected = args.Length > 0 && args[0] == "connected";
            // Only what StartTomography prints is shown; the host itself is discarded.
            StartTomography(connected);
            return 0;
        }
    }
}
