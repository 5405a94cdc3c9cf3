/*
 * Tests the tomography, XPS and cryo bridge plugins in two ways. The first runs them in process: a
 * plugin type is loaded into a VerbsPlugins.MapsHost, then its menu commands are driven and the
 * host's layers, templates, dialogs and workflows are inspected. The second runs them out of
 * process: WebTestUtils.Host runs a named scenario and returns an exit code and text output, which
 * the tests search for expected lines. Dialogs are scripted, so a test enqueues file paths on
 * host.Dialogs.FilesToOpen before a command runs and afterwards reads host.Dialogs.Messages or
 * host.Dialogs.Dialogs. Sample inputs come from host/samples/plugins under the folder holding the
 * solution file, and tests that write files each get a fresh temporary folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Host;
using Maps.Host.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using MapsPlugin.XPS;
using MapsPlugin.XPS.Manager;
using MapsPlugin.XPS.ViewModels;
using Plugin.Cryo.AutoTemBridge.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Xunit;
using Tomography = Rendario.Applications.Perseus.Plugin.Tomography.Plugin;

namespace Tests
{
    public class PluginsTests
    {
        /// <summary>
        /// Computed once in the static initializer, so if the root search throws, the type
        /// initializer fails and every test in the class fails with it.
        /// </summary>
        private static readonly string Samples = Path.Combine(FindRoot(), "host", "samples", "plugins");

        /// <summary>
        /// Walks up from the test binaries' base directory, one parent at a time, until a folder
        /// containing the solution file is found. If no ancestor has it, dir becomes null past the
        /// filesystem root and Path.Combine throws.
        /// </summary>
        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Welteren.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every call yields a distinct,
        /// already created folder and tests never see each other's files.
        /// </summary>
        private static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "plugins-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The connected flag goes to TemMicroscopeManager and decides whether the plugin registers
        /// its menu (see the first test). presetFolder is where Microscope looks for presets; the
        /// default "." is the process working directory.
        /// </summary>
        private static VerbsPlugins.MapsHost StartTomography(bool connected, string presetFolder = ".")
        {
            var host = new VerbsPlugins.MapsHost(new TemMicroscopeManager(new Microscope(presetFolder), connected));
            host.LoadPlugins(typeof(Tomography.TomographyPlugin));
            return host;
        }

        /// <summary>
        /// Looks the menu view model up by the ("menuBar", plugin GUID) key under which the plugin
        /// registers it, so it is only found on a host started with a connected microscope.
        /// </summary>
        private static Tomography.ViewModels.PluginMainMenuViewModel TomographyMenu(VerbsPlugins.MapsHost host) =>
            host.MenuViewModel<Tomography.ViewModels.PluginMainMenuViewModel>("menuBar", Tomography.PluginGuidHolder.Guid);

        [Fact]
        public void TomographyInitializeRegistersItsMenuOnlyWithAConnectedMicroscope()
        {
            // With a disconnected microscope, loading the plugin must register no menu addon at
            // all.
            Assert.Empty(StartTomography(false).Menus.Addons);
            var host = StartTomography(true);
            // Single also proves exactly one addon was registered, and that its key is the menu
            // bar paired with the tomography plugin GUID.
            Assert.Equal(("menuBar", Tomography.PluginGuidHolder.Guid), host.Menus.Addons.Keys.Single());
            Assert.NotNull(TomographyMenu(host));
        }

        [Fact]
        public void TomographyBatchPositionImportMakesGroupsAndColouredAreasWithTheirParameters()
        {
            var host = StartTomography(true);
            // The command's open-file dialog takes this queued path instead of asking the user.
            host.Dialogs.FilesToOpen.Enqueue(Path.Combine(Samples, "batch-positions.xml"));
            TomographyMenu(host).ImportTomographyBatchPositionsCommand.Execute(null);

            // An empty message list shows the import raised no error dialog.
            Assert.Empty(host.Dialogs.Messages);
            var root = host.Layers.GetRootLayerGroups().Single();
            var positions = host.Layers.ChildrenOf(root).Cast<LayerGroup>().ToList();
            // The groups come back with Position_02 first, so positions[1] is
            // Set_A001_Position_01, which the following assertions inspect.
            Assert.Equal(new[] { "Set_A001_Position_02", "Set_A001_Position_01" }, positions.Select(p => p.DisplayName));
            // A newly constructed data service still returns the stored parameters, so the
            // assertions show those parameters are reachable from the layers themselves.
            var data = new Tomography.Manager.TomographyDataService();
            Assert.Equal(InstrumentMode.Tem, data.GetParameters(positions[1]).InstrumentMode);

            // ToDictionary throws on a repeated display name, so this also checks that names are
            // unique. The Keys comparison relies on the dictionary yielding keys in the order they
            // were added.
            var areas = host.Layers.ChildrenOf(positions[1]).Cast<AnnotationLayer>().ToDictionary(a => a.DisplayName);
            Assert.Equal(new[] { "CA001_Position_01", "FA001_Position_01", "TA001_Position_01", "EA001_Position_01" }, areas.Keys);
            Assert.Equal(Color.Red, areas["CA001_Position_01"].Color);
            Assert.False(areas["CA001_Position_01"].Visible);
            // 0.000102 m is 102 micrometres, the condition area's X position taken from the batch
            // file.
            Assert.Equal(Length.FromMeters(0.000102), areas["CA001_Position_01"].Position.X);
            Assert.Equal(Tomography.Manager.TemplateAreaType.FocusArea, data.GetParameters(areas["FA001_Position_01"]).TemplateAreaType);
            // The second position has no focus offset: no focus area; its phase plate shows the condition area.
            var second = host.Layers.ChildrenOf(positions[0]).Cast<AnnotationLayer>().ToList();
            Assert.DoesNotContain(second, a => a.DisplayName.StartsWith("F"));
            Assert.True(second.Single(a => a.DisplayName.StartsWith("C")).Visible);
        }

        [Fact]
        public void TomographyBatchImportShowsWithTheShippedSettingsAndRuns()
        {
            // Runs the same batch file through the "tomo-batch" scenario, which reports the menu
            // item's visibility and each group's initialization as text lines.
            var (code, output) = WebTestUtils.Host("tomo-batch", Path.Combine(Samples, "batch-positions.xml"));
            Assert.Equal(0, code);
            Assert.Contains("'Import Tomography Batch Position List...' visible: True", output);
            Assert.Contains("group 'Set_A001_Position_01' | Initialized Tem", output);
        }

        [Fact]
        public void TomographyBatchPositionImportOfAMissingFileShowsTheErrorDialog()
        {
            var host = StartTomography(true);
            // The path lies in a brand-new empty folder, so the file is certain not to exist.
            host.Dialogs.FilesToOpen.Enqueue(Path.Combine(TempFolder(), "missing.xml"));
            TomographyMenu(host).ImportTomographyBatchPositionsCommand.Execute(null);
            // Single also requires that exactly one message was shown. The text carries both the
            // dialog title and the underlying file-not-found reason.
            Assert.Contains("Cannot Import Batch Positions", host.Dialogs.Messages.Single());
            Assert.Contains("due to Could not find file", host.Dialogs.Messages.Single());
            // A failed import must leave no partly created layers behind.
            Assert.Empty(host.Layers.GetAllLayers());
        }

        [Fact]
        public void TomographyPresetImportMakesTemplatesAndSetsMagnificationIndexTwo()
        {
            // The preset folder goes to the Microscope, and the import command reads presets from
            // there without any dialog.
            var host = StartTomography(true, Path.Combine(Samples, "presets"));
            TomographyMenu(host).ImportTomographyPresetsCommand.Execute(null);

            var templates = host.Templates.Templates.ToList();
            // Templates come back in this order, so templates[2] is the Tracking template checked
            // below.
            Assert.Equal(new[] { "Exposure", "Search", "Tracking" }, templates.Select(t => t.Name));
            var tracking = (TemTemplateData)templates[2].PluginData;
            Assert.Equal(InstrumentMode.Stem, tracking.Mode);
            Assert.Equal(2, ((TemAcquisitionParameters)tracking.AcquisitionParameters).Preset.Magnification.MagnificationIndex);
        }

        [Fact]
        public void TomographyPresetReaderReportsUnreadableAndIncompletePresetsAndSkipsThem()
        {
            var folder = TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Tem"));
            // Truncated XML that cannot be parsed.
            File.WriteAllText(Path.Combine(folder, "Tem", "Broken.xml"), "<MicroscopeSettings");
            // Well-formed XML that lacks any magnification, so it is readable but incomplete.
            File.WriteAllText(Path.Combine(folder, "Tem", "NoMagnification.xml"), "<MicroscopeSettings xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><SpotSize>3</SpotSize></MicroscopeSettings>");
            // No plugin is loaded here. The reader is built directly, with host.Dialogs serving
            // both dialog roles and host.Templates receiving any templates.
            var host = new VerbsPlugins.MapsHost();
            var reader = new Tomography.Imports.TomographyPresetReader(new TemMicroscopeManager(new Microscope(folder), true), host.Dialogs, host.Dialogs, host.Templates);

            // Both bad presets are skipped rather than stopping the read, so the result is empty.
            Assert.Empty(reader.ReadPresets(InstrumentMode.Tem));
            // One message per bad file, giving 2 for the two files written above.
            Assert.Equal(2, host.Dialogs.Messages.Count);
            Assert.Empty(host.Templates.Templates);
            // An unsupported instrument mode throws instead of returning an empty list.
            Assert.Throws<NotSupportedException>(() => reader.ReadPresets(InstrumentMode.Eftem));
        }

        /// <summary>
        /// Loads the XPS plugin first and then opens the project, returning the single XpsPlugin
        /// instance that LoadPlugins produced.
        /// </summary>
        private static (VerbsPlugins.MapsHost Host, XpsPlugin Xps) StartXps(string project)
        {
            var host = new VerbsPlugins.MapsHost();
            var xps = host.LoadPlugins(typeof(XpsPlugin)).OfType<XpsPlugin>().Single();
            host.Projects.OpenProject("XPS", project);
            return (host, xps);
        }

        [Fact]
        public void XpsInitializeGivesItsViewModelsAndTheImportIsOffWithoutTheLicence()
        {
            var (host, xps) = StartXps(TempFolder());
            // Without the XpsViewer licence the import button is visible but disabled.
            Assert.True(xps.Toolbar.IsImportXpsDataVisible);
            Assert.False(xps.Toolbar.IsImportXpsDataEnabled);
            Assert.True(xps.MainMenu.ExportCommand.CanExecute(null));
            // Forcing the import anyway returns 1 and adds no layer, which the next line checks.
            Assert.Equal(1, VerbsPlugins.XpsImport(host, xps, Path.Combine(Samples, "xps", "point1.vgd")));
            Assert.Empty(host.Layers.GetAllLayers());
        }

        [Fact]
        public void XpsImportWithTheLicenceAddsTheLayerAndStartsHolderInitialization()
        {
            // Order matters here: the project is opened and the holder settings are stored before
            // the plugin loads. The host is put online, the project is opened again after loading,
            // and only then is the licence activated.
            var project = TempFolder();
            var holder = new XpsHolder();
            // One fiducial with fresh GUIDs, whose ImageGuid should reappear in the holder
            // initialization.
            holder.Fiducials.Add(new XpsFiducial { FiducialGuid = Guid.NewGuid(), ImageGuid = Guid.NewGuid() });
            var host = new VerbsPlugins.MapsHost();
            host.Projects.OpenProject("XPS", project);
            host.Configuration.StoreProjectData(PluginGuidHolder.Guid, new XpsProjectSettings { Holder = holder });
            host.Application.IsOnline = true;
            var xps = host.LoadPlugins(typeof(XpsPlugin)).OfType<XpsPlugin>().Single();
            host.Projects.OpenProject("XPS", project);
            host.Licenses.SetActivated(LicenseOptionName.XpsViewer, true);

            // Returns 0 when the licensed import runs.
            Assert.Equal(0, VerbsPlugins.XpsImport(host, xps, Path.Combine(Samples, "xps", "point1.vgd")));
            Assert.Equal("point1", host.Layers.GetAllLayers().Single().DisplayName);
            var init = host.Workflows.HolderInitializations.Single();
            Assert.Equal(PluginGuidHolder.Guid, init.PluginGuid);
            Assert.True(init.ContinueWithHolderAlignment);
            // The initialization's only fiducial source points at the image GUID of the fiducial
            // stored in the project settings.
            Assert.Equal(holder.Fiducials[0].ImageGuid, init.FiducialSourceInfos.Single().LayerGuid);
        }

        [Fact]
        public void XpsPeakTableIsReadIntoTheDialogFromTheLayersPanel()
        {
            var project = TempFolder();
            // A header, one blank line and two rows. Rows[1] being O1s shows the blank line is
            // skipped, and the value stays the string "532.1".
            File.WriteAllText(Path.Combine(project, "peaks.csv"), "Name, Position (eV)\n\nC1s, 284.8\nO1s, 532.1\n");
            var (host, xps) = StartXps(project);
            var layer = host.Layers.AddAnnotationLayer("point", PluginGuidHolder.Guid, new Position(Length.Empty, Length.Empty));
            // The peaks path is stored relative to the project folder, where peaks.csv was
            // written.
            new AnnotationLayerDataCache<XpsDataParameters>(PluginGuidHolder.Guid).GetOrCreateParameters(layer).PeaksPathInProject = "peaks.csv";

            ((XpsDataViewModel)xps.CreateLayerViewModel(layer)).ShowPeakTableCommand.Execute(null);

            // Showing the peak table opens exactly one dialog, whose table holds the CSV contents.
            var table = ((PeakTableWindowViewModel)host.Dialogs.Dialogs.Single()).PeakTable.DataTable;
            Assert.Equal(new[] { "Name", "Position (eV)" }, table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "O1s", "532.1" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void XpsExportListsTheLayersAndBlocksASecondStart()
        {
            var (host, xps) = StartXps(TempFolder());
            host.Layers.AddImageLayer("snap", "snap.tif");
            // The plugin offers exactly one workflow. Its step view model is created before the
            // export starts so it can be seen listing the layers.
            var workflow = (ExportWorkflow)xps.GetWorkflows().Single();
            var step = new ExportWorkflowStepViewModel((ExportWorkflowStep)workflow.Steps[0]);

            xps.MainMenu.ExportCommand.Execute(null);

            // Running Export makes the plugin's workflow the host's current workflow.
            Assert.Same(workflow, host.Workflows.CurrentWorkflow);
            // The image layer added above is listed with Image as its only export type.
            Assert.Equal(new[] { LayerExportType.Image }, step.Layers.Single().AvailableExportTypes.ToArray());
            // While the export workflow is current, the Export command cannot start it a second
            // time.
            Assert.False(xps.MainMenu.ExportCommand.CanExecute(null));
        }

        [Fact]
        public void XpsPanelsShowThumbnailsMagnifiedViewsPeaksAndHandOverTheSessionFile()
        {
            var xps = Path.Combine(Samples, "xps");
            // The panel scenario gets the sample folder as its project and the line-scan
            // definition file; the "\n" in expected lines matches line breaks in the output.
            var (code, output) = WebTestUtils.Host("xps-panel", xps, Path.Combine(xps, "linescan.xml"));
            Assert.Equal(0, code);
            Assert.Contains("profile 'O1s profile' selected: thumbnail 100x40", output);
            Assert.Contains("spectrum 'C1s' selected: thumbnail 80x60", output);
            Assert.Contains("dialog 'Survey' (modal False)\n    image 160x60\n    closed: image none", output);
            Assert.Contains("    Si2p | 99.3 | 1.2 | 3120.7 | 8.8", output);
            // The session file is handed to the system's file opener rather than shown by the
            // plugin.
            Assert.Contains("'Open session file' run; nothing shown\n  the file went to the system's opener", output);

            var project = TempFolder();
            (code, output) = WebTestUtils.Host("xps-panel", project, Path.Combine(xps, "snapmap.xml"), Path.Combine(xps, "snapmap", "C1s.png"), Path.Combine(xps, "snapmap", "O1s.png"));
            Assert.Contains("images: C1s, O1s; visible: none\nactivate 'C1s': visible C1s\ndeactivate 'C1s': visible none", output);
            Assert.Contains($"message: [Error] Error: Failed to open file {Path.Combine(project, "snapmap.vgp")} Please check", output);
        }

        [Fact]
        public void XpsMenuCommandsRunOnlyWhenEnabled()
        {
            // Holder initialization succeeds with the sample folder, whose settings supply the
            // fiducial listed in the output.
            var (code, output) = WebTestUtils.Host("xps-init", Path.Combine(Samples, "xps"), "initialize-holder");
            Assert.Equal(0, code);
            Assert.Contains("(continue with holder alignment: False), fiducials:\n  'xps fiducial' 0b5f3a10-6c2e-4d71-9e84-1a2b3c4d5e01 on image 7d0c9e21-3b4a-4f58-8c69-2e3f4a5b6c01", output);
            Assert.Contains("holder initialized; 'Initialize Holder': visible False, enabled False", output);
            // With an empty project folder there is nothing to initialize from, and the scenario
            // exits with 1.
            Assert.Equal(1, WebTestUtils.Host("xps-init", TempFolder(), "initialize-holder").Code);
            (code, output) = WebTestUtils.Host("xps-peaks", Path.Combine(Samples, "xps"), "");
            Assert.Equal((1, true), (code, output.Contains("'Show peak table' is disabled: not run")));

            // The export scenario removes and adds layers during and after the workflow, and its
            // output records what the step lists at each point.
            output = WebTestUtils.Host("xps-export", TempFolder()).Output;
            Assert.Contains("layer removed while exporting; step lists: XPS point 1, Snap map O1s", output);
            Assert.Contains("workflow ended: current workflow none; step lists 0 layers; Export enabled: True\nlayer added after the end: step lists 0 layers", output);
        }

        [Fact]
        public void XpsSettingsApplyNeedsARestartOnlyWhenEnabledChanges()
        {
            var tab = new XpsSettingsViewModel(new XpsSettings { Enabled = true });
            // Loads the stored settings (Enabled = true) into the tab, so a bare Apply sees no
            // change and returns None.
            tab.ImportSettings();
            Assert.Equal(Maps.Plugins.Interfaces.ApplySettingsResult.None, tab.Apply());
            tab.XpsIsEnabled = false;
            // Changing Enabled is the case that needs a restart, and a successful Apply clears the
            // dirty flag.
            Assert.Equal(Maps.Plugins.Interfaces.ApplySettingsResult.NeedsRestart, tab.Apply());
            Assert.False(tab.IsDirty);
        }

        [Fact]
        public void CryoBridgeServesAConnectedClientOverWcf()
        {
            var bridge = new VerbsPlugins.CryoBridge();
            var folder = TempFolder();
            bridge.OpenProject(folder);
            // A free loopback port per run keeps concurrent runs from colliding on the endpoint.
            var address = $"net.tcp://127.0.0.1:{WebTestUtils.FreePort()}/AutoTemBridge";
            var serviceHost = new ServiceHost(bridge.Service);
            // Service and client both use VerbsPlugins.BridgeBinding so their binding settings
            // match.
            serviceHost.AddServiceEndpoint(typeof(IAutoTemBridgeService), VerbsPlugins.BridgeBinding(), address);
            serviceHost.Open();
            try
            {
                var client = new VerbsPlugins.AutoTemClient();
                // The InstanceContext wraps the AutoTemClient, so service callbacks arrive on it
                // as text lines. Connect registers the client for those callbacks.
                var bridgeClient = new DuplexChannelFactory<IAutoTemBridgeService>(new InstanceContext(client), VerbsPlugins.BridgeBinding(), new EndpointAddress(address)).CreateChannel();
                bridgeClient.Connect("test");

                Assert.False(bridgeClient.GetProject().IsLocked);
                bridgeClient.SetProjectLocked(true);
                Assert.True(bridgeClient.IsProjectLocked());
                var site = bridgeClient.GetAllSites().Single();
                Assert.Equal("Grid 1", site.GridName);

                bridge.AddSite("Lamella 2", 0.00015, 0.00005);
                // AddSite happens on the host side and reaches the client as a callback;
                // WaitFor(1) waits for that one line before it is checked.
                client.WaitFor(1);
                Assert.StartsWith("OnSiteAdded 'Lamella 2'", client.Lines.Single());

                bridgeClient.SetSiteStatus(site.Guid, ELamellaStatus.Finished);
                Assert.Equal(ELamellaStatus.Finished, bridgeClient.GetSite(site.Guid).Status);
                var image = bridgeClient.GetSiteImageData(site.Guid);
                // Compared to 6 decimal places.
                Assert.Equal(0.5, image.NormalizedXPos, 6);
                Assert.Contains("2026-01-01T10:02:00", image.Metadata);
                // The metadata path lies inside the opened project folder.
                Assert.StartsWith(folder, bridgeClient.GetSiteMetadataPath(site.Guid));
                // An unknown site GUID gives null from GetSite, whereas SetSiteEnabled below
                // throws a fault for one.
                Assert.Null(bridgeClient.GetSite(Guid.NewGuid()));
                bridgeClient.Disconnect("test");
            }
            finally
            {
                // Closing in finally frees the port and endpoint even when an assertion fails.
                serviceHost.Close();
            }

            // Mono's duplex client cannot read faults back: the fault is checked on the service itself.
            Assert.Throws<FaultException<SiteNotFoundFault>>(() => bridge.Service.SetSiteEnabled(Guid.NewGuid(), false));
        }

        [Fact]
        public void CryoBridgeTakesItsSitesFromAFileAndTellsTheClientOfTheHostsChanges()
        {
            // The scenario takes a project folder, a port and a sites CSV, then prints each call
            // and callback it sees.
            var (code, output) = WebTestUtils.Host("cryo-bridge", TempFolder(), WebTestUtils.FreePort().ToString(), "--sites", Path.Combine(Samples, "cryo-sites.csv"));
            Assert.Equal(0, code);
            Assert.Contains("SetProjectLocked(true) (no project open): fault NoProjectFault", output);
            Assert.Contains("OnProjectOpened 'Cryo grid project' locked False sites 3", output);
            Assert.Contains("GetSiteImageData('Lamella 2'): position in tile (0.2, 0.8)", output);
            Assert.Contains("GetSiteImageData('Off the tiles'): fault SiteImageNotFoundFault", output);
            Assert.Contains("milling position (5E-05 m, 0.000151 m, 0 m, 0 rad, 0.2 rad, 0 rad)", output);
            Assert.Contains("callback: OnSiteUpdated 'Lamella 1' grid 'Grid 1' Failed", output);
            Assert.Contains("callback: OnSiteDeleted", output);
            Assert.Contains("service: client disconnected AutoTEM\nservice: client connected AutoTEM", output);
            Assert.Contains("callbacks to the first client: 6, to the second: 2", output);
        }

        [Fact]
        public void CryoBridgeWithNoSiteInItsFileEndsWithoutTheRemovedDrawnSite()
        {
            var sites = Path.Combine(TempFolder(), "sites.csv");
            // A header with no rows, so the file defines no sites.
            File.WriteAllText(sites, "Name,X (m),Y (m)\n");
            var (code, output) = WebTestUtils.Host("cryo-bridge", TempFolder(), WebTestUtils.FreePort().ToString(), "--sites", sites);
            Assert.Equal(0, code);
            Assert.Contains("GetSiteImageData('Lamella 1') (removed): fault SiteImageNotFoundFault", output);
            Assert.Contains("callbacks to the first client: 6, to the second: 2", output);
        }

        [Fact]
        public void CryoBridgeWithItsFirstSiteOffTheTilesEndsAndListsBothSites()
        {
            var sites = Path.Combine(TempFolder(), "sites.csv");
            File.WriteAllText(sites, "Name,X (m),Y (m)\nFar away,0.00035,0.00005\nOnTile,0.00002,0.00003\n");
            // The run is wrapped in a task with a one-minute limit, so a scenario that never ends
            // fails the test instead of blocking the whole run.
            var run = System.Threading.Tasks.Task.Run(() => WebTestUtils.Host("cryo-bridge", TempFolder(), WebTestUtils.FreePort().ToString(), "--sites", sites));
            Assert.True(run.Wait(TimeSpan.FromMinutes(1)), "cryo-bridge did not end");
            var (code, output) = run.Result;
            Assert.Equal(0, code);
            Assert.Contains("GetAllSites: 'Far away'", output);
            Assert.Contains("GetSiteImageData('OnTile'): position in tile (0.2, 0.3)", output);
            Assert.Contains("GetSiteImageData('Far away') (no image): fault SiteImageNotFoundFault", output);
        }

        [Fact]
        public void CryoSiteGridNameIsTheNearestGroupNamedGridAndNumber()
        {
            var bridge = new VerbsPlugins.CryoBridge();
            bridge.OpenProject(TempFolder());
            // The site sits in a group named "grid 2" inside bridge.Grid.
            var inner = bridge.Host.Layers.CreateLayerGroup("grid 2", bridge.Grid);
            var site = bridge.Host.Layers.CreateAnnotationLayer("deep", inner, new Position(Length.FromMeters(0), Length.FromMeters(0)),
                Angle.Empty, Length.Empty, Length.Empty, bridge.Sites);
            // The inner lowercase "grid 2" group is not taken, and the name resolves to "Grid 1".
            Assert.Equal("Grid 1", bridge.Service.GetSite(site.Guid).GridName);
        }

        [Fact]
        public void XpsPanelsWhoseImagesAreMissingOpenWithoutThumbnails()
        {
            var (host, xps) = StartXps(TempFolder());
            // One image reference is shared by spectra and profiles, and its file is never written
            // into the fresh project folder.
            var images = new System.Collections.Generic.List<XpsImageReference> { new XpsImageReference { Name = "C1s", ImagePathInProject = "images/c1s.png" } };
            var scan = host.Layers.AddAnnotationLayer("scan", PluginGuidHolder.Guid, new Position(Length.Empty, Length.Empty));
            new AnnotationLayerDataCache<LineScanParameters>(PluginGuidHolder.Guid).SetParameters(scan, new LineScanParameters { Spectra = images, Profiles = images });
            var point = host.Layers.AddAnnotationLayer("point", PluginGuidHolder.Guid, new Position(Length.Empty, Length.Empty));
            new AnnotationLayerDataCache<XpsDataParameters>(PluginGuidHolder.Guid).SetParameters(point, new XpsDataParameters { Spectra = images });

            var scanPanel = (LineScanViewModel)xps.CreateLayerViewModel(scan);
            var pointPanel = (XpsDataViewModel)xps.CreateLayerViewModel(point);
            // Opening the magnified view still shows a dialog, just without an image.
            pointPanel.Spectra[0].ShowMagnifiedXpsDataCommand.Execute(null);

            Assert.Null(scanPanel.SelectedProfileThumbnail);
            Assert.Null(scanPanel.SelectedSpectrumThumbnail);
            Assert.Null(pointPanel.SelectedSpectrumThumbnail);
            Assert.Null(((XpsDataMagnifiedViewModel)host.Dialogs.Dialogs.Single()).SpectrumImage);
        }
    }
}
