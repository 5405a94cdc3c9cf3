/*
 * Integration tests that drive client proxies against three local servers: an in-process DMP
 * simulator, a Camera Offload server launched as a separate dotnet process, and an in-process ML
 * server. Each server lives in an xUnit class fixture, so one instance on a free loopback port is
 * shared by all tests of its class and disposed after them. WebTestUtils supplies free ports,
 * fresh temp folders, sample lookups and a generated test image. It also runs verbs of the Host
 * program in-process and captures their console output, so many tests assert on printed text
 * rather than on returned objects. The DMP tests share static SimulationBehavior settings, which
 * the test class constructor resets before every test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.MetadataJob;
using CameraOffloadService.Proxies;
using CameraOffloadService.Proxies.Helpers;
using Core.Shared.DMPProxies;
using Core.Shared.DMPProxies.Entities;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using Core.Shared.DMPProxies.OfflineEntities;
using Core.Shared.DMPProxies.Services;
using Core.Shared.DMPProxies.Simulation;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Interfaces.Services;
using MLWS;
using MLWS.Models;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Helpers shared by all three test classes; they keep no state between calls.
    /// </summary>
    static class WebTestUtils
    {
        /// <summary>
        /// Gets a port by binding a listener to port 0 on loopback, which lets the operating system
        /// pick an unused port. It reads the chosen number and releases the port at once, so the
        /// caller can hand it to a server that binds it afterwards.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // LocalEndpoint is only meaningful after Start, because the port is assigned when the
            // socket binds.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempFolder()
        {
            // A new GUID in "N" format (32 hex digits, no dashes) makes every call return a
            // distinct, empty folder, so tests never see files left behind by other tests.
            var folder = Path.Combine(Path.GetTempPath(), "webtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs a host verb; its exit code and what it printed.</summary>
        public static (int Code, string Output) Host(params string[] args)
        {
            // Console.Out is process-wide, so the original writer is kept in order to restore it
            // afterwards.
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main returns the verb's exit code. The captured text holds everything written to
                // Console during the call.
                return (global::Host.Program.Main(args), output.ToString());
            }
            finally
            {
                // Restoring in finally means a throwing verb still leaves the console as it was
                // for later tests.
                Console.SetOut(previous);
            }
        }

        /// <summary>A file of host/samples.</summary>
        public static string Sample(string name)
        {
            // Starts at the test binaries' folder and walks up one parent at a time until a
            // directory containing host/samples/NAME is found.
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "host", "samples", name)))
            {
                root = root.Parent;
            }

            return Path.Combine(root.FullName, "host", "samples", name);
        }

        /// <summary>A white 40x30 image with a black 8x12 rectangle at (10, 5).</summary>
        public static string LamellaImage(string folder, string name = "lamella.png")
        {
            var path = Path.Combine(folder, name);
            // The bitmap and graphics objects hold native resources, so both are disposed before
            // the path is returned.
            using (var bitmap = new Bitmap(40, 30))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    // FillRectangle covers pixel columns 10 to 17 and rows 5 to 16. Their centres
                    // are 13.5 and 10.5, which are the pose values the ML tests expect.
                    graphics.FillRectangle(Brushes.Black, 10, 5, 8, 12);
                }

                bitmap.Save(path, ImageFormat.Png);
            }

            return path;
        }
    }

    /// <summary>The DMP simulator of part 014, listening on free ports of 127.0.0.1 for the tests of one class.</summary>
    public sealed class DmpServerFixture : IDisposable
    {
        public DmpServerFixture()
        {
            // The four ports and the data folder are stored in the static SimulationBehavior
            // before the listener is created and started. The URLs below are built from the same
            // values, so clients address the ports that were just chosen.
            SimulationBehavior.ImportPort = WebTestUtils.FreePort();
            SimulationBehavior.EntityPort = WebTestUtils.FreePort();
            SimulationBehavior.AuthorizationPort = WebTestUtils.FreePort();
            SimulationBehavior.StoragePort = WebTestUtils.FreePort();
            // The simulated files report this folder as their location;
            // BrowseProjectsDownToFilesAndThumbnail checks that.
            SimulationBehavior.OffloadDataLocation = WebTestUtils.TempFolder();
            Listener = new SimulatedDMPListener(new SimulatedDMPEntities());
            Listener.Start();
            var host = "http://127.0.0.1";
            ImportUrl = $"{host}:{SimulationBehavior.ImportPort}/api/import";
            // The authorization URL ends with a slash, while the entity and storage base URLs do
            // not.
            AuthConfig = new AuthConfig { ClientId = "tests", AuthorizationUrl = $"{host}:{SimulationBehavior.AuthorizationPort}/api/authorization/" };
            Settings = EntitySettingsBuilder.Build($"{host}:{SimulationBehavior.EntityPort}/api/entity", $"{host}:{SimulationBehavior.StoragePort}/api/storage");
        }

        public SimulatedDMPListener Listener { get; }
        public string ImportUrl { get; }
        public AuthConfig AuthConfig { get; }
        public EntitySettings Settings { get; }

        /// <summary>
        /// Stops the simulator once every test of the class has finished.
        /// </summary>
        public void Dispose() => Listener.Dispose();
    }

    /// <summary>
    /// Tests of authentication, entity browsing and editing, import jobs and metadata against the
    /// shared DMP simulator.
    /// </summary>
    public class DmpTests : IClassFixture<DmpServerFixture>
    {
        private readonly DmpServerFixture server;

        /// <summary>
        /// xUnit builds a new instance for every test, so the Reset here runs before each test. It
        /// undoes overrides such as LoginAuthorizationResponse left by an earlier test.
        /// </summary>
        public DmpTests(DmpServerFixture server)
        {
            this.server = server;
            SimulationBehavior.Reset();
        }

        /// <summary>
        /// Logs in as a user the simulator accepts and returns three objects. The entities proxy
        /// reads through the returned HttpClient, so the caller disposes both the authentication
        /// and the client when done.
        /// </summary>
        private (AuthenticationService, DMPEntitiesProxy, DMPHttpClient) Login()
        {
            var authentication = new AuthenticationService(server.AuthConfig, null);
            Assert.True(authentication.LoginAsync("user", "secret").Result);
            var httpClient = new DMPHttpClient();
            return (authentication, new DMPEntitiesProxy(new DMPEntityFactory(httpClient, server.Settings)), httpClient);
        }

        [Fact]
        public void LoginRefreshAndLogout()
        {
            using (var authentication = new AuthenticationService(server.AuthConfig, null))
            {
                Assert.True(authentication.LoginAsync("user", "secret").Result);
                // The refresh token is saved so the test can check that RefreshAsync replaced it
                // with a new one.
                var refreshToken = authentication.RefreshToken;
                Assert.Equal("Token", authentication.AccessToken);
                Assert.True(authentication.RefreshAsync().Result);
                Assert.NotEqual(refreshToken, authentication.RefreshToken);
                authentication.LogoutAsync().Wait();
                Assert.False(authentication.IsAuthenticated);
                // After logout a refresh must fail, because no refresh token is left to use.
                Assert.False(authentication.RefreshAsync().Result);
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            // Makes the simulator answer every login with 401, so LoginAsync returns false and the
            // failure reason arrives through the GetAccessTokenFailed event.
            SimulationBehavior.LoginAuthorizationResponse = HttpStatusCode.Unauthorized;
            using (var authentication = new AuthenticationService(server.AuthConfig, null))
            {
                string reason = null;
                authentication.Events.GetAccessTokenFailed += r => reason = r;
                Assert.False(authentication.LoginAsync("user", "wrong").Result);
                Assert.False(authentication.IsAuthenticated);
                Assert.Contains("401", reason);
            }
        }

        [Fact]
        public void TokenIsRenewedInTheBackground()
        {
            // With a 2-second token lifetime, the background loop must renew the token well within
            // the 10-second wait below.
            SimulationBehavior.AccessTokenExpiresInSeconds = 2;
            try
            {
                using (var authentication = new AuthenticationService(server.AuthConfig, null))
                {
                    var renewed = new ManualResetEventSlim();
                    Assert.True(authentication.LoginAsync("user", "secret").Result);
                    var refreshToken = authentication.RefreshToken;
                    authentication.Events.TokenRefreshLoopStatusChanged += s =>
                    {
                        // Only a Running status with no consecutive failures counts as a
                        // successful renewal; retries after a failure do not.
                        if (s.status == Core.Shared.DMPProxies.Interfaces.RefreshLoopStatus.Running && s.consecutiveFailures == 0)
                        {
                            renewed.Set();
                        }
                    };
                    Assert.True(renewed.Wait(TimeSpan.FromSeconds(10)));
                    Assert.NotEqual(refreshToken, authentication.RefreshToken);
                }
            }
            finally
            {
                // Restored in finally, so a failed assertion does not leave short-lived tokens for
                // later tests in this class.
                SimulationBehavior.AccessTokenExpiresInSeconds = 1200;
            }
        }

        [Fact]
        public void BrowseProjectsDownToFilesAndThumbnail()
        {
            var (authentication, entities, httpClient) = Login();
            using (authentication)
            using (httpClient)
            {
                var token = authentication.AccessToken;
                // First allows the simulator to hold several projects. The Single calls below
                // require exactly one child at every level, from experiment down to file.
                var project = entities.Projects.GetAllAsync(token).Result.First();
                var experiment = entities.Experiments.GetByParentAsync(token, project.Id).Result.Single();
                var workflow = entities.Workflows.GetByParentAsync(token, experiment.Id).Result.Single();
                var step = entities.Steps.GetByParentAsync(token, workflow.Id).Result.Single();
                var dataset = entities.Datasets.GetByParentAsync(token, step.Id).Result.Single();
                var file = entities.Files.GetByParentAsync(token, dataset.Id).Result.Single();
                Assert.Equal(experiment.Id, workflow.ParentId);
                Assert.Equal(dataset.Id, file.ParentId);
                Assert.Equal(SimulationBehavior.OffloadDataLocation, file.Location);

                var thumbnail = entities.Thumbnails.GetAsync(token, dataset.Thumbnail).Result;
                Assert.Equal(FileFormat.Jpg, thumbnail.FileFormat);
                // Both the reported format and the first two bytes (the JPEG start-of-image
                // marker) are checked, so a mislabelled payload would fail.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, thumbnail.Bytes.Take(2));
            }
        }

        [Fact]
        public void CreateAndUpdateDataset()
        {
            var (authentication, entities, httpClient) = Login();
            using (authentication)
            using (httpClient)
            {
                var token = authentication.AccessToken;
                // The parent id "7" is arbitrary; the assertions below show the simulator accepts
                // it and lists the dataset under that parent.
                var created = entities.Datasets.CreateDatasetAsync(token, "7", new DatasetModel { Name = "Grid run", Description = "first" }).Result;
                Assert.Equal("7", created.ParentId);
                Assert.Equal("first", created.Description);
                created.GridId = "3";
                // The update must be persisted by the simulator, not just kept on the local
                // object, because the value is read back by id in a separate request.
                entities.Datasets.UpdateDatasetAsync(token, created).Wait();
                var read = entities.Datasets.GetAsync(token, created.Id).Result;
                Assert.Equal("3", read.GridId);
                Assert.Contains(read.Id, entities.Datasets.GetByParentAsync(token, "7").Result.Select(d => d.Id));
            }
        }

        [Fact]
        public void UnknownDatasetIdGivesNull()
        {
            var (authentication, entities, httpClient) = Login();
            using (authentication)
            using (httpClient)
            {
                // An unknown id yields a null result instead of an exception.
                Assert.Null(entities.Datasets.GetAsync(authentication.AccessToken, "no-such-dataset").Result);
            }
        }

        [Fact]
        public void ImportJobRegistersFilesAndStops()
        {
            var (authentication, _, httpClient) = Login();
            using (authentication)
            using (httpClient)
            {
                var offload = new DMPOffloadProxy(server.ImportUrl, httpClient);
                // The simulator records running jobs in RegisteredJobs. The job id is expected
                // there after start and gone after stop.
                var jobId = offload.StartJobAsync(5, true, authentication.AccessToken).Result;
                Assert.Contains(jobId, server.Listener.RegisteredJobs);
                offload.RegisterFileAsync(jobId, @"run\image.mrc", authentication.AccessToken).Wait();
                offload.StopJobAsync(jobId, authentication.AccessToken).Wait();
                Assert.DoesNotContain(jobId, server.Listener.RegisteredJobs);
            }
        }

        [Fact]
        public void PropertiesGoToTheMetadataEndpoint()
        {
            var (authentication, _, httpClient) = Login();
            using (authentication)
            using (httpClient)
            {
                var messages = new List<string>();
                // Messages are collected only while the request runs. Unsubscribing afterwards
                // keeps this list from growing during later tests that share the listener.
                server.Listener.NewMessage += messages.Add;
                // The metadata URL is derived from the datasets URL rather than configured
                // separately.
                var url = EntitySettingsBuilder.GetMetadataUrlViaDatasetsUrl(server.Settings.DatasetsUrl);
                var property = new PropertyModel { ValueFloat = 1.5 };
                // Links the property to dataset 12 before it is sent.
                property.AddParentIdToProperty(EntityTypes.Dataset, 12);
                new DMPProperties(httpClient, url).SendPropertiesAsync(new PropertiesModel { Properties = new List<PropertyModel> { property } }, authentication.AccessToken).Wait();
                server.Listener.NewMessage -= messages.Add;
                Assert.Contains(messages, m => m.Contains("Requested Endpoint: /api/metadata/metadata") && m.Contains("Accepted"));
            }
        }

        [Fact]
        public void RefreshTokenLogsInUnlessTheServiceRefuses()
        {
            // The factory returns an interface. The casts below reach disposal and the advanced
            // override call on the same object.
            var authentication = new AuthenticationServiceFactory().CreateAuthentication(server.AuthConfig, null);
            using ((IDisposable)authentication)
            {
                var advanced = (IDMPAuthenticationAdvanced)authentication;
                // Takes over a session from a refresh token alone; the simulator answers with the
                // same "Token" access token as a normal login.
                Assert.True(advanced.OverrideAuthenticatedUserAsync("refresh-1").Result.IsSuccess);
                Assert.Equal("Token", authentication.AccessToken);
                // Once the simulator refuses logins, the next takeover fails with the 401 reason
                // and also clears the earlier authenticated state.
                SimulationBehavior.LoginAuthorizationResponse = HttpStatusCode.Unauthorized;
                var refused = advanced.OverrideAuthenticatedUserAsync("refresh-2").Result;
                Assert.Contains("401", refused.Error);
                Assert.False(authentication.IsAuthenticated);
            }
        }

        [Fact]
        public void OfflineImportRunsOnTheSimulatedAuthenticationAndOffload()
        {
            // Runs the offline import verb in-process with two file paths to register. The
            // expected output shows one registration line per path, in order, then the job stop
            // and the logout.
            var (code, output) = WebTestUtils.Host("dmp-offline", "2", "--import", "12", "a/b.mrc", "c.tiff");
            Assert.Equal(0, code);
            Assert.Contains("refresh token taken over: True", output);
            // Removing carriage returns makes the \n separators in the pattern match on platforms
            // that print CRLF.
            Assert.Matches(@"registered a/b\.mrc: \d+\nregistered c\.tiff: \d+\noffline import job \S+ stopped\nlogged out: True", output.Replace("\r", ""));
        }

        [Fact]
        public void OfflineDatasetsDropTheDescriptionWhenSimulated()
        {
            // Works on an in-memory list without any server. The flag set in the initializer makes
            // created datasets lose their description.
            var datasets = new OfflineDMPDatasets(new DatasetModel[0]) { SimulateAthenaDescriptionBehavior = true };
            var created = datasets.CreateDatasetAsync("token", "2", new DatasetModel { Name = "a", Description = "lost" }).Result;
            Assert.Null(created.Description);
            // Assert.Same shows the offline store hands back the very object it created, not a
            // copy.
            Assert.Same(created, datasets.GetByParentAsync("token", "2").Result.Single());
        }

        [Fact]
        public void SimulatorGetsASingleFileById()
        {
            var (authentication, entities, httpClient) = Login();
            using (authentication)
            using (httpClient)
            {
                var token = authentication.AccessToken;
                var file = entities.Files.GetByParentAsync(token, "1").Result.Single();
                // Reads the file directly by FilesUrl/{id}, bypassing the entity proxy, so the
                // simulator's single-item route is tested on its own.
                var read = httpClient.Get<FileModel>(server.Settings.FilesUrl + "/" + file.Id, token).Result;
                Assert.Equal(file.Name, read.Name);
                Assert.Equal(file.LocationName, read.LocationName);
            }
        }
    }

    /// <summary>The Camera Offload Service stand-in (stubs/CameraOffloadServer, run with dotnet) on a free port of 127.0.0.1.</summary>
    public sealed class CameraOffloadServerFixture : IDisposable
    {
        /// <summary>
        /// The launched server process; Dispose kills it if it is still running.
        /// </summary>
        private readonly Process process;

        /// <summary>
        /// The public constructor is the one xUnit uses for the class fixture and asks for a free
        /// port.
        /// </summary>
        public CameraOffloadServerFixture() : this(0)
        {
        }

        /// <summary>A server on PORT (0: a free one).</summary>
        internal CameraOffloadServerFixture(uint port)
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries until a folder containing stubs/CameraOffloadServer
            // is found.
            while (root != null && !Directory.Exists(Path.Combine(root.FullName, "stubs", "CameraOffloadServer")))
            {
                root = root.Parent;
            }

            var dll = Path.Combine(root.FullName, "stubs", "CameraOffloadServer", "server", "bin", "Debug", "net10.0", "CameraOffloadServer.dll");
            // When a port is given, a restarted server can reuse it;
            // RefreshCancelsTheJobsARestartedServiceNoLongerHolds depends on that.
            Port = port != 0 ? port : (uint)WebTestUtils.FreePort();
            Storage = WebTestUtils.TempFolder();
            // --urls binds the server to the chosen loopback port. --root sets its storage folder,
            // which the info and configuration calls are expected to report back.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{Port} --root \"{Storage}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The proxy is created before the server answers; the loop below waits until it does.
            Proxy = new ProxyFactory().Get<CameraOffloadProxy>("127.0.0.1", Port);
            // Polls the info call every 200 ms for up to 30 seconds. The exception filter swallows
            // a failure only while time remains and the process is alive, so a crashed server or a
            // timeout makes the constructor throw.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    Proxy.GetCameraOffloadInfo(TimeSpan.FromSeconds(2));
                    return;
                }
                catch (InvalidOperationException) when (DateTime.UtcNow < until && !process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public uint Port { get; }
        public string Storage { get; }
        public CameraOffloadProxy Proxy { get; }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                // Waits up to 5 seconds for the killed process to exit so its port and files are
                // released before the next fixture starts.
                process.WaitForExit(5000);
            }

            process.Dispose();
        }
    }

    /// <summary>
    /// Tests of acquisition runs, offload jobs, metadata and log export against the Camera Offload
    /// server process.
    /// </summary>
    public class CameraOffloadTests : IClassFixture<CameraOffloadServerFixture>
    {
        private readonly CameraOffloadServerFixture server;

        public CameraOffloadTests(CameraOffloadServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void InfoAndConfigurationNameTheStorageRoot()
        {
            Assert.Equal(server.Storage, server.Proxy.GetCameraOffloadInfo(TimeSpan.FromSeconds(10)).RootStoragePath);
            Assert.Equal(server.Storage, server.Proxy.GetConfiguration(TimeSpan.FromSeconds(10)).RootStoragePath);
            // The metadata proxy reaches the same port, so one process serves both interfaces.
            Assert.True(new ProxyFactory().Get<MetadataProxy>("127.0.0.1", server.Port).GetInfo(TimeSpan.FromSeconds(10)).UpTime > TimeSpan.Zero);
        }

        /// <summary>
        /// Runs one offload job end to end. It starts a run, keeps it alive, schedules a
        /// CopyAndSave job and waits up to 20 seconds for it to finish. Then it stops the
        /// keep-alive and the run and returns the parameters and the final job model.
        /// </summary>
        private (StartCameraOffloadJobParameters, CameraOffloadJobModel) Offload(string source, string relativeLocation)
        {
            var factory = new ProxyFactory();
            // The using statements dispose in reverse order: scheduler first, then the keep-alive
            // thread, then the updates proxy.
            using (var updates = factory.Get<CameraOffloadUpdatesProxy>("127.0.0.1", server.Port))
            using (var keepAlive = new KeepAliveThread(server.Proxy, TimeSpan.FromMilliseconds(100)))
            using (var scheduler = new CameraOffloadJobScheduler(server.Proxy, updates))
            {
                var keepAliveFailures = 0;
                // Failures are counted instead of thrown so the helper can assert afterwards that
                // none happened during the whole job.
                keepAlive.Events.KeepAliveFailed += _ => keepAliveFailures++;
                var run = server.Proxy.StartAcquisitionRun(new StartAcquisitionRunParameters2 { ProviderId = "tests" }, TimeSpan.FromSeconds(10));
                // The keep-alive needs the run id. The token function returns a fixed string,
                // which this server accepts.
                keepAlive.Start(run.AcquisitionRunId, () => "token");
                // Trigger sends a first keep-alive at once instead of waiting for the 100 ms
                // interval.
                keepAlive.Trigger();
                var parameters = new StartCameraOffloadJobParameters
                {
                    AcquisitionRunId = run.AcquisitionRunId,
                    Source = source,
                    RelativeLocation = relativeLocation,
                    OffloadAction = CameraOffloadJobAction.CopyAndSave,
                    AcquisitionImageType = AcquisitionImageType.Source_TFS,
                };
                var job = scheduler.StartCameraOffloadJobAsync(parameters);
                Assert.True(job.Wait(TimeSpan.FromSeconds(20)));
                // The keep-alive is stopped before the run, so it does not ping a run that has
                // already stopped.
                keepAlive.Stop();
                server.Proxy.StopAcquisitionRun(run.AcquisitionRunId, TimeSpan.FromSeconds(10));
                Assert.Equal(AcquisitionRunStatus.Stopped, server.Proxy.GetAcquisitionRun(run.AcquisitionRunId, TimeSpan.FromSeconds(10)).Status);
                Assert.Equal(0, keepAliveFailures);
                return (parameters, job.Result);
            }
        }

        [Fact]
        public void OffloadJobCopiesTheFileAndCompletesThroughTheScheduler()
        {
            var source = Path.Combine(WebTestUtils.TempFolder(), "frame.bin");
            // 1000 bytes whose values cycle 0 to 255, because the cast wraps, for example 256
            // becomes 0. The later byte comparison therefore catches reordered or shifted content.
            File.WriteAllBytes(source, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
            var (_, job) = Offload(source, Path.Combine("run", "frame.bin"));
            Assert.Equal(CameraOffloadJobStatus.Completed, job.Status);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(server.Storage, "run", "frame.bin")));

            new ProxyFactory().Get<MetadataProxy>("127.0.0.1", server.Port).SaveMetadata(new MetadataJobParameters
            {
                EntityId = job.CameraOffloadJobId,
                Metadata = new[] { PropertyValue.Create("Dose", 1.5) },
            }, TimeSpan.FromSeconds(10));
            // The server is expected to write exactly one JSON file for the job into the Metadata
            // folder under its storage root, with a name ending in the job id.
            Assert.Single(Directory.GetFiles(Path.Combine(server.Storage, "Metadata"), $"*{job.CameraOffloadJobId}.json"));

            var zip = Path.Combine(WebTestUtils.TempFolder(), "logs.zip");
            // The returned path is the full form of the requested zip path, and the archive must
            // hold at least one entry.
            Assert.Equal(Path.GetFullPath(zip), server.Proxy.GetLogFilesAsync(zip).Result);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.NotEmpty(archive.Entries);
            }
        }

        [Fact]
        public void JobStoppedBeforeItRunsCancelsTheSchedulersTask()
        {
            var source = Path.Combine(WebTestUtils.TempFolder(), "frame.bin");
            File.WriteAllBytes(source, new byte[100]);
            // Runs the cos-job verb in-process against this fixture's server and checks the
            // sequence of subscription updates it prints.
            var (code, output) = WebTestUtils.Host("cos-job", "127.0.0.1", server.Port.ToString(), source, "job/frame.bin");
            Assert.Equal(0, code);
            // The run's update after the copy (the scheduled job may already count as in progress).
            Assert.Matches(@"run subscription update: run Started, 1 finished, [01] in progress, 100 bytes", output);
            Assert.Contains("after Refresh the scheduler's task is WaitingForActivation", output);
            Assert.Matches(@"job subscription update: job \S+ removed", output);
            Assert.Contains("the scheduler's task is Canceled", output);
            // Exactly three lines must start with "refused: " and mention that something does not
            // exist.
            Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("refused: ") && l.Contains("does not exist")));
            Assert.Contains("run subscription update: run Stopped", output);
        }

        [Fact]
        public void RefreshCancelsTheJobsARestartedServiceNoLongerHolds()
        {
            // Created by hand rather than as a class fixture, because this test kills the server
            // and starts a new one on the same port.
            var first = new CameraOffloadServerFixture();
            using (var updates = new ProxyFactory().Get<CameraOffloadUpdatesProxy>("127.0.0.1", first.Port))
            using (var scheduler = new CameraOffloadJobScheduler(first.Proxy, updates))
            {
                var disconnected = new ManualResetEventSlim();
                // Disconnected signals that the updates connection noticed the server go away;
                // only then is the restart tested.
                updates.Events.Disconnected += disconnected.Set;
                var run = first.Proxy.StartAcquisitionRun(new StartAcquisitionRunParameters2 { ProviderId = "tests" }, TimeSpan.FromSeconds(10));
                // A Schedule job whose source a.bin need not exist. The true argument is passed to
                // the scheduler.
                var job = scheduler.StartCameraOffloadJobAsync(new StartCameraOffloadJobParameters { AcquisitionRunId = run.AcquisitionRunId, Source = "a.bin", OffloadAction = CameraOffloadJobAction.Schedule }, true);
                // Killing the server while the job is still pending leaves the scheduler with a
                // task the restarted server knows nothing about.
                first.Dispose();
                Assert.True(disconnected.Wait(TimeSpan.FromSeconds(10)));
                // A new server on the same port and with an empty storage folder, so the existing
                // proxies reach it without being rebuilt.
                using (new CameraOffloadServerFixture(first.Port))
                {
                    Assert.False(job.IsCompleted);
                    // Refresh queries the restarted server. Since it no longer holds the job, the
                    // scheduler's pending task is expected to end Canceled.
                    scheduler.Refresh();
                    // Waiting on a canceled task throws an AggregateException that wraps a
                    // TaskCanceledException.
                    Assert.ThrowsAny<AggregateException>(() => job.Wait(TimeSpan.FromSeconds(10)));
                    Assert.True(job.IsCanceled);
                }
            }
        }

        [Fact]
        public void MissingSourceFileEndsTheJobFailed()
        {
            // The source path is in a new empty folder, so the file never exists and the job is
            // expected to end Failed, not to hang.
            var (_, job) = Offload(Path.Combine(WebTestUtils.TempFolder(), "absent.bin"), "absent.bin");
            Assert.Equal(CameraOffloadJobStatus.Failed, job.Status);
        }

        [Fact]
        public void EmptyMetadataIsRejectedBeforeAnyRequest()
        {
            var metadata = new ProxyFactory().Get<MetadataProxy>("127.0.0.1", server.Port);
            // An empty metadata array is expected to be rejected with ArgumentException by the
            // proxy itself.
            Assert.Throws<ArgumentException>(() => metadata.SaveMetadata(new MetadataJobParameters { EntityId = "1", Metadata = new PropertyValue[0] }));
        }

        [Fact]
        public void UnknownAcquisitionRunReportsTheServiceError()
        {
            // The service's error for an unknown run reaches the caller as an
            // InvalidOperationException whose message contains the requested id.
            var ex = Assert.Throws<InvalidOperationException>(() => server.Proxy.GetAcquisitionRun("no-such-run", TimeSpan.FromSeconds(10)));
            Assert.Contains("no-such-run", ex.Message);
        }

        [Fact]
        public void ServerThatIsNotRunningIsReported()
        {
            // A freshly released free port has nothing listening, so the call fails and surfaces
            // as InvalidOperationException.
            var proxy = new ProxyFactory().Get<CameraOffloadProxy>("127.0.0.1", (uint)WebTestUtils.FreePort());
            Assert.Throws<InvalidOperationException>(() => proxy.GetCameraOffloadInfo(TimeSpan.FromSeconds(5)));
        }
    }

    public sealed class MlServerFixture : IDisposable
    {
        public MlServerFixture()
        {
            Port = WebTestUtils.FreePort();
            // TrainingSecondsPerItem of 0.2 keeps training short enough for the 10-second polling
            // loops in the tests.
            Server = new Stubs.MLServer("127.0.0.1", Port) { TrainingSecondsPerItem = 0.2 };
            Server.Start();
        }

        public int Port { get; }
        public Stubs.MLServer Server { get; }

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// Tests of the ML web service client and of the Host's ML verbs against the in-process ML
    /// server.
    /// </summary>
    public class MachineLearningTests : IClassFixture<MlServerFixture>
    {
        private readonly WebService service;

        public MachineLearningTests(MlServerFixture server)
        {
            service = new WebService("http://127.0.0.1", server.Port);
            // The port is kept as a string for building Host verb arguments in Ml.
            this.server = server.Port.ToString();
        }

        [Fact]
        public void InferenceOnAnImageFileFindsTheLamella()
        {
            var image = WebTestUtils.LamellaImage(WebTestUtils.TempFolder());
            // The third argument is the pixel size in metres: 2e-9 means 2 nm per pixel.
            var data = service.GetImageInferenceData<Data>(image, "lamella-pose", 2e-9f);
            var pose = data.Poses.Single();
            // Compares to 3 decimal places: 13.5 and 10.5 are the centres of the rectangle drawn
            // by LamellaImage.
            Assert.Equal(13.5f, pose.X, 3);
            Assert.Equal(10.5f, pose.Y, 3);
            // 13.5 pixels times 2e-9 m per pixel gives 27e-9 m.
            Assert.Equal(27e-9f, pose.AZA_X.Value, 3);
            Assert.Equal(40, data.SegmentationImage.Width);
        }

        [Fact]
        public void TrainingProjectIsCreatedUploadedTrainedAndDeleted()
        {
            var folder = WebTestUtils.TempFolder();
            var image = WebTestUtils.LamellaImage(folder);
            Assert.Contains("p1", service.CreateProject(new Training { ProjectName = "p1", ClassName = "lamella" }));
            // The same image serves as image, segmentation and key points, so no separate mask is
            // needed.
            var item = new DataSetItem { DataName = "d1", ImageFileName = image, SegmentationFileName = image, KeypointFileName = image };
            Assert.Equal(new[] { "d1" }, service.UploadTrainData(new Training { ProjectName = "p1", DataSetList = new List<DataSetItem> { item } }));
            // Uploading fills in the item's Image property as a side effect.
            Assert.NotNull(item.Image);
            Assert.True(service.TrainDnn(new Training { ProjectName = "p1" }));
            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls for up to 10 seconds; with one item at 0.2 s per item, training should finish
            // long before that.
            while (service.IsTrainingDone() == 0 && DateTime.UtcNow < until)
            {
                // While training runs, the status lists one progress entry, matching the single
                // uploaded item.
                Assert.Single(service.GetTrainingStatus().ProgressList);
                Thread.Sleep(100);
            }

            Assert.Equal(1, service.IsTrainingDone());
            Assert.Equal(new[] { "d1" }, service.ListData(new ProjectDetails { ProjectName = "p1" }));
            Assert.True(service.DeleteProject(new ProjectDetails { ProjectName = "p1" }));
            // Once the project is deleted, listing it fails when the client parses the response as
            // JSON.
            Assert.Throws<JsonException>(() => service.ListData(new ProjectDetails { ProjectName = "p1" }));
        }

        /// <summary>
        /// The server's port as text, inserted by Ml after the base URL.
        /// </summary>
        private readonly string server;

        private (int Code, string Output) Ml(params string[] args) => WebTestUtils.Host(new[] { args[0], "http://127.0.0.1", server }.Concat(args.Skip(1)).ToArray());

        [Fact]
        public void TrainingLifeCycleAppliesPromotesAndDeletesTheModel()
        {
            // Uploads the sample image with the mask file passed twice, as segmentation and key
            // points, into project "cycle".
            Ml("ml-data", "cycle", "upload", "lamella", WebTestUtils.Sample("lamella.png"), WebTestUtils.Sample("lamella-mask.png"), WebTestUtils.Sample("lamella-mask.png"));
            // Applying before any training finishes is refused, and the refusal is printed rather
            // than returned as a non-zero code.
            Assert.Contains("refused: Bad Request : Project cycle has no finished training to apply.", Ml("ml-training", "cycle", "apply").Output);
            Assert.Equal(0, Ml("ml-training", "cycle", "train").Code);
            var until = DateTime.UtcNow.AddSeconds(10);
            // Polls the status verb for up to 10 seconds until its output begins with "done: 1".
            while (!Ml("ml-training", "cycle", "status").Output.StartsWith("done: 1") && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }

            // The sample's mask marks 28 of the 32 dark columns.
            Assert.Equal("lamella: score 0.875", Ml("ml-training", "cycle", "eval").Output.Trim());
            Assert.Equal(0, Ml("ml-training", "cycle", "apply").Code);
            Assert.Equal(0, Ml("ml-training", "cycle", "promote").Code);
            // After promotion the project appears as a device configuration; CR characters are
            // removed so the \n in the expected text matches.
            Assert.Contains("promoted: cycle\nconfigurations: cycle\nconfiguration of cycle: project cycle", Ml("ml-device", "inference", "cycle").Output.Replace("\r", ""));
            Assert.Contains("pose 0: X 15.5 Y 23.5 W 32 H 48", Ml("ml-infer", WebTestUtils.Sample("lamella.png"), "1e-9", "GenericDevice", "--endpoint", "cycle").Output);
            Assert.Equal(0, Ml("ml-training", "cycle", "demote").Code);
            Assert.Equal(0, Ml("ml-training", "cycle", "delete-model").Code);
            // After demote and delete-model, the same inference request is refused because the
            // device is no longer available.
            Assert.Contains("refused: Not Found : Device cycle is not available for inference.", Ml("ml-infer", WebTestUtils.Sample("lamella.png"), "1e-9", "GenericDevice", "--endpoint", "cycle").Output);
        }

        [Fact]
        public void ProjectDataIsListedReadResizedAndDeleted()
        {
            var image = WebTestUtils.LamellaImage(WebTestUtils.TempFolder());
            // The final argument names the data item d1 instead of letting the server choose.
            Ml("ml-data", "data", "upload", "lamella", image, image, image, "d1");
            Assert.Equal("meta data: d1", Ml("ml-data", "data", "meta").Output.Trim());
            // Asking for 20x15 returns the three images at half of the 40x30 originals.
            Assert.Equal("d1: image, segmentation, key points 20x15, 20x15, 20x15, user tag none", Ml("ml-data", "data", "get", "d1", "20x15").Output.Trim());
            // Listing all items reports the stored 40x30 sizes, so the earlier resize did not
            // change what was stored.
            Assert.Contains("1 items\n  image, segmentation, key points 40x30, 40x30, 40x30", Ml("ml-data", "data", "all").Output.Replace("\r", ""));
            Assert.Equal("refused: Not Found : Data d2 does not exist in data.", Ml("ml-data", "data", "get", "d2").Output.Trim());
            Assert.Equal("deleted: d1", Ml("ml-data", "data", "delete").Output.Trim());
            // Trimming only CR and LF keeps the space after "data:" in the expected empty list.
            Assert.Equal("data: ", Ml("ml-data", "data", "list").Output.Trim('\r', '\n'));
        }

        [Fact]
        public void DevicesAreCreatedConfiguredAndDeleted()
        {
            Assert.Equal(0, Ml("ml-device", "create", "FinFET").Code);
            // A second create of the same device is refused as a Bad Request.
            Assert.Equal("refused: Bad Request : Device FinFET exists.", Ml("ml-device", "create", "FinFET").Output.Trim());
            Assert.Contains("FinFET", Ml("ml-device", "list").Output);
            Assert.Equal("training configuration of FinFET", Ml("ml-device", "training", "FinFET").Output.Trim());
            Assert.Equal(0, Ml("ml-device", "delete", "FinFET").Code);
            // After deletion the device's training configuration is refused; this message has no
            // status prefix.
            Assert.Equal("refused: Device FinFET does not exist.", Ml("ml-device", "training", "FinFET").Output.Trim());
        }

        [Fact]
        public void BitmapAsyncAndLineRegionInferenceAndTheServersConfiguration()
        {
            var image = WebTestUtils.LamellaImage(WebTestUtils.TempFolder());
            // --bitmap and --async select another upload and call path, and the pose must match
            // the drawn rectangle again.
            Assert.Contains("pose 0: X 13.5 Y 10.5 W 8 H 12", Ml("ml-infer", image, "2e-9", "--bitmap", "--async").Output);
            // The region's darkest row is the first one crossing the rectangle.
            Assert.Equal("success 1, device line at y 5, max frequency 2.5E+7", Ml("ml-infer", image, "2e-9", "--roi", "0,0,40,20").Output.Trim());
            // 1e-5 m lies above the 1E-7 m upper end of the AZA pixel range that ml-info reports,
            // so the request is refused.
            Assert.Contains("refused: Bad Request : PixelSize 1E-05 is outside the AZA range", Ml("ml-infer", image, "1e-5", "aza").Output);
            var info = Ml("ml-info").Output;
            Assert.Contains("AZA pixel sizes 1E-10 .. 1E-7 m", info);
            Assert.Contains("POST /api/v1/aza", info);
        }

        [Fact]
        public void UpperCaseImageExtensionIsRejected()
        {
            var folder = WebTestUtils.TempFolder();
            var image = WebTestUtils.LamellaImage(folder, "lamella.PNG");
            // Only the extension's case differs from the other tests, and the client is expected
            // to report FileNotFoundException for the .PNG file.
            Assert.Throws<FileNotFoundException>(() => service.GetImageInferenceData<Data>(image, "lamella-pose", 1f));
        }

        [Fact]
        public void ServerThatIsNotRunningIsReported()
        {
            var absent = new WebService("http://127.0.0.1", WebTestUtils.FreePort());
            // With nothing listening on the port, the failure surfaces while the client parses the
            // response as JSON.
            Assert.Throws<JsonException>(() => absent.ListClasses());
        }

        [Fact]
        public void VerbProcessesEndWithTheirOutput()
        {
            // Ten runs at once of an ML verb in its own process (host.exe as run.sh starts it): none outlives its output.
            var processes = Enumerable.Range(0, 10).Select(_ => Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.exe")}\" ml-training http://127.0.0.1 {server} none status")
                { UseShellExecute = false, RedirectStandardOutput = true })).ToList();
            // Each process must print a first line beginning with "done: " and then exit within 15
            // seconds of that.
            foreach (var process in processes)
            {
                Assert.StartsWith("done: ", process.StandardOutput.ReadLine());
                Assert.True(process.WaitForExit(15000), "the process outlived its output");
            }
        }
    }
}
