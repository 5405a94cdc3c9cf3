/*
 * Command-line verbs that drive the DMP, camera offload and machine-learning clients, plus two
 * local servers that run until a timeout. Every networked DMP job goes through WithDmp, which logs
 * in via DmpLogin, hands the access token, entity proxy and HTTP client to the job, and disposes
 * them afterwards. DmpUrls derives all four DMP URLs from one host and port base, the same
 * consecutive layout the simulator verb assigns. Asynchronous client calls are blocked on with
 * GetAwaiter().GetResult(), so each verb returns a plain exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.MetadataJob;
using CameraOffloadService.Proxies;
using CameraOffloadService.Proxies.Helpers;
using Core.Shared.DMPProxies;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using Core.Shared.DMPProxies.Services;
using Core.Shared.DMPProxies.Simulation;
using Core.Shared.Utilities.Interfaces.Services;
using MLWS;
using MLWS.Models;
using Newtonsoft.Json;

namespace Host
{
    /// <summary>
    /// Jobs of the web clients: camera offload (003), data management (014), machine learning (005), and the local
    /// servers they talk to (the DMP simulator of 014, the ML stand-in in stubs/MLServer).
    /// </summary>
    static class VerbsWeb
    {
        #region Servers

        /// <summary>
        /// The four simulator ports are consecutive from the base, the same layout DmpUrls expects:
        /// a base of 5000 gives import 5000, entity 5001, authorization 5002 and storage 5003.
        /// </summary>
        [Verb("dmp-server", "PORT_BASE FOLDER [SECONDS] [LOGIN_STATUS]  runs the DMP simulator on 127.0.0.1:PORT_BASE..+3 (import, entity, authorization, storage)")]
        static int DmpServer(string[] args)
        {
            // SimulationBehavior is static, so every setting is assigned before the listener is
            // created below.
            SimulationBehavior.ImportPort = int.Parse(args[0]);
            SimulationBehavior.EntityPort = SimulationBehavior.ImportPort + 1;
            SimulationBehavior.AuthorizationPort = SimulationBehavior.ImportPort + 2;
            SimulationBehavior.StoragePort = SimulationBehavior.ImportPort + 3;
            // The offload folder is resolved against the working directory once, at start-up, and
            // stored as an absolute path.
            SimulationBehavior.OffloadDataLocation = Path.GetFullPath(args[1]);
            // The optional fourth argument is an integer HTTP status, for example 401, cast to
            // HttpStatusCode and used as the simulator's login response.
            if (args.Length > 3)
            {
                SimulationBehavior.LoginAuthorizationResponse = (HttpStatusCode)int.Parse(args[3]);
            }

            using (var listener = new SimulatedDMPListener(new SimulatedDMPEntities()))
            {
                listener.NewMessage += Console.WriteLine;
                listener.Start();
                // Without SECONDS the thread sleeps forever and the listener runs until the
                // process ends; with it, e.g. 2.5, the using block disposes the listener after 2.5
                // s. Here double.Parse uses the current culture.
                Thread.Sleep(args.Length > 2 ? TimeSpan.FromSeconds(double.Parse(args[2])) : Timeout.InfiniteTimeSpan);
            }

            return 0;
        }

        [Verb("ml-server", "PORT [SECONDS] [TRAINING_SECONDS_PER_ITEM]  runs the machine-learning stand-in on 127.0.0.1:PORT")]
        static int MlServer(string[] args)
        {
            using (var server = new Stubs.MLServer("127.0.0.1", int.Parse(args[0])))
            {
                // TRAINING_SECONDS_PER_ITEM is parsed with the invariant culture; without it the
                // server's own default value is written back unchanged.
                server.TrainingSecondsPerItem = args.Length > 2 ? double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : server.TrainingSecondsPerItem;
                server.Start();
                Console.WriteLine($"ML stand-in listening on {server.BaseUrl}");
                // Unlike the training argument above, SECONDS is parsed with the current culture;
                // without it the thread sleeps forever.
                Thread.Sleep(args.Length > 1 ? TimeSpan.FromSeconds(double.Parse(args[1])) : Timeout.InfiniteTimeSpan);
            }

            return 0;
        }

        #endregion

        #region Data management (014)

        /// <summary>The service URLs of a DMP whose four services listen on PORT_BASE..PORT_BASE+3 of HOST.</summary>
        internal sealed class DmpUrls
        {
            /// <summary>
            /// With port base 8000: /api/import on 8000, /api/entity on 8001, /api/authorization/
            /// on 8002 (the only URL with a trailing slash) and /api/storage on 8003.
            /// </summary>
            public DmpUrls(string host, int portBase)
            {
                Import = $"http://{host}:{portBase}/api/import";
                Entity = $"http://{host}:{portBase + 1}/api/entity";
                Authorization = $"http://{host}:{portBase + 2}/api/authorization/";
                Storage = $"http://{host}:{portBase + 3}/api/storage";
            }

            public string Import { get; }
            public string Entity { get; }
            public string Authorization { get; }
            public string Storage { get; }
        }

        /// <summary>
        /// Reads HOST PORT_BASE USER PASSWORD from args[0] to args[3]. On a refused login it
        /// disposes the authentication and returns three nulls, which WithDmp checks; on success
        /// the caller owns the authentication and the HTTP client and must dispose both. The entity
        /// proxy is given the entity and storage URLs but no token, so each job passes the access
        /// token on every call.
        /// </summary>
        static async Task<(AuthenticationService Authentication, IDMPEntities Entities, DMPHttpClient HttpClient)> DmpLogin(string[] args)
        {
            var urls = new DmpUrls(args[0], int.Parse(args[1]));
            // Uses the same client id and authorization URL as the dmp-login verb, but constructs
            // AuthenticationService directly, with null as its second argument.
            var authentication = new AuthenticationService(new AuthConfig { ClientId = "welteren", AuthorizationUrl = urls.Authorization }, null);
            if (!await authentication.LoginAsync(args[2], args[3]))
            {
                authentication.Dispose();
                return (null, null, null);
            }

            var httpClient = new DMPHttpClient();
            var entities = new DMPEntitiesProxy(new DMPEntityFactory(httpClient, EntitySettingsBuilder.Build(urls.Entity, urls.Storage)));
            return (authentication, entities, httpClient);
        }

        /// <summary>
        /// The factory's result is cast to IDisposable for the using block and to
        /// IDMPAuthenticationAdvanced for the refresh token and the takeover, so the object it
        /// returns must implement both.
        /// </summary>
        [Verb("dmp-login", "HOST PORT_BASE USER PASSWORD | HOST PORT_BASE --refresh-token TOKEN  logs in at the DMP (authentication from AuthenticationServiceFactory), refreshes the token and logs out; "
                           + "or logs in from a refresh token")]
        static int DmpLoginVerb(string[] args)
        {
            var urls = new DmpUrls(args[0], int.Parse(args[1]));
            var authentication = new AuthenticationServiceFactory().CreateAuthentication(new AuthConfig { ClientId = "welteren", AuthorizationUrl = urls.Authorization }, null);
            using ((IDisposable)authentication)
            {
                var advanced = (IDMPAuthenticationAdvanced)authentication;
                // Handlers are attached before any login, so token failures and refresh-loop
                // changes during login, refresh or takeover are all printed.
                authentication.Events.GetAccessTokenFailed += reason => Console.WriteLine($"token refused: {reason}");
                authentication.Events.TokenRefreshLoopStatusChanged += s => Console.WriteLine($"refresh loop {s.status}, failures {s.consecutiveFailures}");
                // In the refresh-token form args[3] holds the token rather than a password, and
                // the verb returns right after the takeover, without the refresh and logout steps
                // below.
                if (args[2] == "--refresh-token")
                {
                    var result = advanced.OverrideAuthenticatedUserAsync(args[3]).GetAwaiter().GetResult();
                    Console.WriteLine(result.IsSuccess
                        ? $"logged in from the refresh token: {authentication.IsAuthenticated}, access token {authentication.AccessToken.Length} chars, refresh token {advanced.RefreshToken.Length} chars"
                        : $"refused: {result.Error} (can be retried: {result.CanBeRetried})");
                    return result.IsSuccess ? 0 : 1;
                }

                if (!authentication.LoginAsync(args[2], args[3]).GetAwaiter().GetResult())
                {
                    Console.WriteLine("login refused");
                    return 1;
                }

                var first = authentication.AccessToken;
                Console.WriteLine($"logged in: {authentication.IsAuthenticated}, access token {first.Length} chars, refresh token {advanced.RefreshToken.Length} chars");
                // The exit code depends only on whether this refresh succeeded; the logout that
                // follows is awaited but its outcome is only printed.
                var refreshed = authentication.RefreshAsync().GetAwaiter().GetResult();
                Console.WriteLine($"refreshed: {refreshed}, access token {authentication.AccessToken.Length} chars");
                authentication.LogoutAsync().GetAwaiter().GetResult();
                Console.WriteLine($"logged out: {!authentication.IsAuthenticated}");
                return refreshed ? 0 : 1;
            }
        }

        /// <summary>
        /// The shared wrapper of the networked DMP jobs: args[0] to args[3] are HOST PORT_BASE USER
        /// PASSWORD, so each job reads its own arguments from args[4] on. The access token is read
        /// once after login and passed in; the nested using statements dispose the HTTP client and
        /// then the authentication, even when the job throws.
        /// </summary>
        static int WithDmp(string[] args, Func<string, IDMPEntities, DMPHttpClient, int> job)
        {
            // Blocking on the login task keeps the verb synchronous; a refused login gives exit
            // code 1 before any job runs.
            var (authentication, entities, httpClient) = DmpLogin(args).GetAwaiter().GetResult();
            if (authentication == null)
            {
                Console.WriteLine("login refused");
                return 1;
            }

            using (authentication)
            using (httpClient)
                return job(authentication.AccessToken, entities, httpClient);
        }

        /// <summary>
        /// Only the first project, experiment, workflow and step are followed. First throws
        /// InvalidOperationException when any level is empty, and the thumbnail lookup at the end
        /// needs at least one dataset under the step.
        /// </summary>
        [Verb("dmp-browse", "HOST PORT_BASE USER PASSWORD  walks projects > experiments > workflows > steps > datasets > files and a thumbnail")]
        static int DmpBrowse(string[] args) => WithDmp(args, (token, entities, httpClient) =>
        {
            var projects = entities.Projects.GetAllAsync(token).GetAwaiter().GetResult().ToList();
            Console.WriteLine($"projects: {projects.Count}");
            var project = projects.First();
            var experiment = entities.Experiments.GetByParentAsync(token, project.Id).GetAwaiter().GetResult().First();
            var workflow = entities.Workflows.GetByParentAsync(token, experiment.Id).GetAwaiter().GetResult().First();
            var step = entities.Steps.GetByParentAsync(token, workflow.Id).GetAwaiter().GetResult().First();
            var datasets = entities.Datasets.GetByParentAsync(token, step.Id).GetAwaiter().GetResult().ToList();
            Console.WriteLine($"project {project.Name} > experiment {experiment.Name} > workflow {workflow.Name} ({workflow.Type}) > step {step.Name} ({step.Id}): {datasets.Count} datasets");
            foreach (var dataset in datasets)
            {
                var files = entities.Files.GetByParentAsync(token, dataset.Id).GetAwaiter().GetResult().ToList();
                // Each file's path joins its Location and LocationName with Path.Combine, and all
                // of a dataset's files are printed on that dataset's line.
                Console.WriteLine($"  dataset {dataset.Id} {dataset.Name} ({dataset.Status}): {files.Count} files{string.Concat(files.Select(f => $" {Path.Combine(f.Location, f.LocationName)}"))}");
            }

            var thumbnail = entities.Thumbnails.GetAsync(token, datasets.First().Thumbnail).GetAwaiter().GetResult();
            // A null thumbnail is printed as none; otherwise its id, format and byte count are
            // shown.
            Console.WriteLine(thumbnail == null ? "thumbnail: none" : $"thumbnail {thumbnail.Id}: {thumbnail.FileFormat}, {thumbnail.Bytes.Length} bytes");
            return 0;
        });

        /// <summary>
        /// args[4] is the parent step id and args[5] the new dataset's name. The created dataset is
        /// linked to the first sample and to that sample's first grid, written back with
        /// UpdateDatasetAsync and then fetched again, so the printed values come from the entity
        /// service rather than from the local object.
        /// </summary>
        [Verb("dmp-dataset", "HOST PORT_BASE USER PASSWORD STEP_ID NAME  creates a dataset under a step, updates its description and reads it back")]
        static int DmpDataset(string[] args) => WithDmp(args, (token, entities, httpClient) =>
        {
            var created = entities.Datasets.CreateDatasetAsync(token, args[4], new DatasetModel { Name = args[5], Description = "created by host" }).GetAwaiter().GetResult();
            Console.WriteLine($"created dataset {created.Id} {created.Name} under step {created.ParentId}");
            var sample = entities.Samples.GetAllAsync(token).GetAwaiter().GetResult().First();
            created.SampleId = sample.Id;
            created.GridId = entities.Grids.GetByParentAsync(token, sample.Id).GetAwaiter().GetResult().First().Id;
            entities.Datasets.UpdateDatasetAsync(token, created).GetAwaiter().GetResult();
            var read = entities.Datasets.GetAsync(token, created.Id).GetAwaiter().GetResult();
            // UpdateDate is printed in the round-trip O format.
            Console.WriteLine($"read back: {read.Name}: {read.Description}, sample {read.SampleId}, grid {read.GridId}, updated {read.UpdateDate:O}");
            return 0;
        });

        /// <summary>
        /// args[4] is the dataset id; a null lookup result is reported and gives exit code 1, so a
        /// missing dataset can be told apart from a found one.
        /// </summary>
        [Verb("dmp-get-dataset", "HOST PORT_BASE USER PASSWORD DATASET_ID  reads one dataset")]
        static int DmpGetDataset(string[] args) => WithDmp(args, (token, entities, httpClient) =>
        {
            var dataset = entities.Datasets.GetAsync(token, args[4]).GetAwaiter().GetResult();
            Console.WriteLine(dataset == null ? $"dataset {args[4]} not found" : $"dataset {dataset.Id} {dataset.Name} ({dataset.Status}) under step {dataset.ParentId}");
            return dataset == null ? 1 : 0;
        });

        /// <summary>
        /// args[4] is the dataset id, parsed as an integer, and every later argument is a file to
        /// register. The import proxy shares the logged-in HTTP client and uses the import URL
        /// derived from the same host and port base. The job is started, the files are registered
        /// in argument order, and the job is stopped; with no files it is started and stopped at
        /// once.
        /// </summary>
        [Verb("dmp-import", "HOST PORT_BASE USER PASSWORD DATASET_ID FILE...  starts an import job, registers the files, stops the job")]
        static int DmpImport(string[] args) => WithDmp(args, (token, entities, httpClient) =>
        {
            var offload = new DMPOffloadProxy(new DmpUrls(args[0], int.Parse(args[1])).Import, httpClient);
            var jobId = offload.StartJobAsync(int.Parse(args[4]), true, token).GetAwaiter().GetResult();
            Console.WriteLine($"import job {jobId} started");
            foreach (var file in args.Skip(5))
            {
                var id = offload.RegisterFileAsync(jobId, file, token).GetAwaiter().GetResult();
                Console.WriteLine($"registered {file}: {id}");
            }

            offload.StopJobAsync(jobId, token).GetAwaiter().GetResult();
            Console.WriteLine($"import job {jobId} stopped");
            return 0;
        });

        /// <summary>
        /// Every argument after DATASET_ID must have the form NAME=VALUE. It is split at the first
        /// '=' only, so 'Note=a=b' gives name Note and value a=b.
        /// </summary>
        [Verb("dmp-properties", "HOST PORT_BASE USER PASSWORD DATASET_ID NAME=VALUE...  sends properties of a dataset to the DMP's metadata endpoint")]
        static int DmpProperties(string[] args) => WithDmp(args, (token, entities, httpClient) =>
        {
            // The settings are built from the entity URL alone, with a null storage URL, because
            // only the datasets URL is needed to derive the metadata URL.
            var settings = EntitySettingsBuilder.Build(new DmpUrls(args[0], int.Parse(args[1])).Entity, null);
            var url = EntitySettingsBuilder.GetMetadataUrlViaDatasetsUrl(settings.DatasetsUrl);
            var properties = new PropertiesModel { Properties = new System.Collections.Generic.List<PropertyModel>() };
            foreach (var pair in args.Skip(5).Select(a => a.Split(new[] { '=' }, 2)))
            {
                // Index is the property's position in the list, so the first pair gets 0 and the
                // second 1; each property is attached to the dataset whose id is args[4].
                var property = new PropertyModel { Index = properties.Properties.Count, PropertyType = new Core.Shared.DMPProxies.Models.PropertyType { Name = pair[0] } };
                property.AddParentIdToProperty(EntityTypes.Dataset, int.Parse(args[4]));
                // Values that parse as invariant-culture floats become float properties and all
                // others become strings: Depth=1.5 gives float 1.5, Mode=fast gives the string
                // fast, and 1e3 gives float 1000 because NumberStyles.Float allows exponents.
                if (double.TryParse(pair[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
                {
                    property.ValueFloat = number;
                    property.PropertyType.DataType = "float";
                }
                else
                {
                    property.ValueString = pair[1];
                    property.PropertyType.DataType = "string";
                }

                properties.Properties.Add(property);
            }

            // All properties go out in one request after the loop, and the printed list shows each
            // name with the data type chosen for it.
            new Core.Shared.DMPProxies.Entities.DMPProperties(httpClient, url).SendPropertiesAsync(properties, token).GetAwaiter().GetResult();
            Console.WriteLine($"sent {properties.Properties.Count} properties of dataset {args[4]} to {url}: {string.Join(", ", properties.Properties.Select(p => $"{p.PropertyType.Name} ({p.PropertyType.DataType})"))}");
            return 0;
        });

        /// <summary>
        /// Needs no server. Entities come from SimulatedDMPEntities and are queried with a null
        /// token; authentication and offload are the simulated classes named in the verb text.
        /// </summary>
        [Verb("dmp-offline", "[SEED] [--import DATASET_ID FILE...]  browses the offline DMP entities; --import: logs in, takes over a refresh token and imports the files "
                             + "through the offline authentication and offload (SimulatedDMPAuthentication, SimulatedDMPOffload)")]
        static int DmpOffline(string[] args)
        {
            // Arguments before --import belong to the browse part, an optional SEED that defaults
            // to 100; after --import come DATASET_ID and then the files. Without --import, rest is
            // the whole of args.
            var import = Array.IndexOf(args, "--import");
            var rest = import < 0 ? args : args.Take(import).ToArray();
            IDMPEntities entities = new SimulatedDMPEntities(rest.Length > 0 ? int.Parse(rest[0]) : 100);
            var projects = entities.Projects.GetAllAsync(null).GetAwaiter().GetResult().ToList();
            // One line sums up the project count, the sample count and the version pairs reported
            // by the projects entity.
            Console.WriteLine($"projects: {projects.Count}, samples: {entities.Samples.GetAllAsync(null).GetAwaiter().GetResult().Count()}, versions: {string.Join(", ", entities.Projects.GetVersionsAsync().GetAwaiter().GetResult().Select(v => $"{v.Key}={v.Value}"))}");
            foreach (var project in projects)
            {
                var experiments = entities.Experiments.GetByParentAsync(null, project.Id).GetAwaiter().GetResult().ToList();
                Console.WriteLine($"  project {project.Id} {project.Name}: {experiments.Count} experiments");
            }

            // Without --import the verb ends after browsing, with exit code 0.
            if (import < 0)
            {
                return 0;
            }

            using (var authentication = new SimulatedDMPAuthentication())
            {
                authentication.Events.GetAccessTokenSucceed += token => Console.WriteLine($"offline access token {token}");
                Console.WriteLine($"offline login: {authentication.LoginAsync("offline", string.Empty).GetAwaiter().GetResult()}, refresh token {authentication.RefreshToken}");
                // A fresh GUID is offered as the refresh token to take over; the access token
                // printed after this is the one the offload calls below use.
                var taken = authentication.OverrideAuthenticatedUserAsync(Guid.NewGuid().ToString()).GetAwaiter().GetResult();
                Console.WriteLine($"refresh token taken over: {taken.IsSuccess}, refresh token {authentication.RefreshToken}, access token {authentication.AccessToken}");
                IDMPOffload offload = new SimulatedDMPOffload();
                // args[import + 1] is the dataset id and every argument after it is a file to
                // register, in order, before the job is stopped and the user logged out.
                var jobId = offload.StartJobAsync(int.Parse(args[import + 1]), true, authentication.AccessToken).GetAwaiter().GetResult();
                Console.WriteLine($"offline import job {jobId} started ({string.Join(", ", offload.GetVersionsAsync().GetAwaiter().GetResult().Select(v => $"{v.Key}={v.Value}"))})");
                foreach (var file in args.Skip(import + 2))
                {
                    Console.WriteLine($"registered {file}: {offload.RegisterFileAsync(jobId, file, authentication.AccessToken).GetAwaiter().GetResult()}");
                }

                offload.StopJobAsync(jobId, authentication.AccessToken).GetAwaiter().GetResult();
                Console.WriteLine($"offline import job {jobId} stopped");
                authentication.LogoutAsync().GetAwaiter().GetResult();
                Console.WriteLine($"logged out: {!authentication.IsAuthenticated}");
            }

            return 0;
        }

        #endregion

        #region Camera offload (003)

        /// <summary>
        /// Both proxies come from one ProxyFactory for the same host and port, and every call has a
        /// 10 s timeout. Only InvalidOperationException is caught and turned into exit code 1; any
        /// other exception propagates.
        /// </summary>
        [Verb("cos-info", "HOST PORT  service info, configuration and metadata service info of the Camera Offload Service")]
        static int CosInfo(string[] args)
        {
            var factory = new ProxyFactory();
            var cameraOffload = factory.Get<CameraOffloadProxy>(args[0], uint.Parse(args[1]));
            var metadata = factory.Get<MetadataProxy>(args[0], uint.Parse(args[1]));
            try
            {
                var info = cameraOffload.GetCameraOffloadInfo(TimeSpan.FromSeconds(10));
                Console.WriteLine($"up {info.UpTime}, storage {info.RootStoragePath}, free {info.AvailableStorageSpaceInBytes} bytes, versions {string.Join(", ", info.Versions.Select(v => $"{v.Key}={v.Value}"))}");
                var configuration = cameraOffload.GetConfiguration(TimeSpan.FromSeconds(10));
                Console.WriteLine($"configuration: storage {configuration.RootStoragePath}, {configuration.DMPUrls.Count} DMP URLs, recreated {configuration.ConfigRecreated}");
                var metadataInfo = metadata.GetInfo(TimeSpan.FromSeconds(10));
                Console.WriteLine($"metadata service up {metadataInfo.UpTime}");
                return 0;
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine($"error: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Event handlers and the all-runs subscription are set up before the run starts, so its
        /// creation is reported. The keep-alive starts once the run id exists, the job is awaited
        /// for up to 30 s and its metadata saved, and only then are the keep-alive and the run
        /// stopped.
        /// </summary>
        [Verb("cos-offload", "HOST PORT SOURCE_FILE RELATIVE_PATH  runs an acquisition run with keep-alive, offloads one file through the scheduler, saves its metadata")]
        static int CosOffload(string[] args)
        {
            var factory = new ProxyFactory();
            var host = args[0];
            var port = uint.Parse(args[1]);
            var cameraOffload = factory.Get<CameraOffloadProxy>(host, port);
            // The using blocks dispose the scheduler, then the keep-alive thread, then the update
            // proxy, and they do so on the early timeout return as well.
            using (var updates = factory.Get<CameraOffloadUpdatesProxy>(host, port))
            using (var keepAlive = new KeepAliveThread(cameraOffload, TimeSpan.FromMilliseconds(200)))
            using (var scheduler = new CameraOffloadJobScheduler(cameraOffload, updates))
            {
                updates.Events.AcquisitionRunCreated += e => Console.WriteLine($"update: run {e.AcquisitionRun.AcquisitionRunId} created");
                updates.Events.AcquisitionRunUpdated += e => Console.WriteLine($"update: run {e.AcquisitionRun.AcquisitionRunId} {e.AcquisitionRun.Status}, {e.AcquisitionRun.NrOfFinishedOffloads} finished, {e.AcquisitionRun.NrOfFailedOffloads} failed");
                updates.Events.CameraOffloadJobUpdated += e => Console.WriteLine($"update: job {e.CameraOffloadJob.CameraOffloadJobId} {e.CameraOffloadJob.Status}");
                keepAlive.Events.KeepAliveFailed += e => Console.WriteLine($"keep-alive failed for {e.acquisitionRunId}");
                // The returned cookie identifies this subscription and is used to unsubscribe at
                // the end.
                var runCookie = updates.SubscribeToAllAcquisitionRuns();

                var run = cameraOffload.StartAcquisitionRun(new StartAcquisitionRunParameters2 { ProviderId = "host", SessionId = Guid.NewGuid().ToString() }, TimeSpan.FromSeconds(10));
                Console.WriteLine($"acquisition run {run.AcquisitionRunId} started");
                // The keep-alive gets the run id and a delegate that returns a fixed token string,
                // and Trigger is called right after Start.
                keepAlive.Start(run.AcquisitionRunId, () => "dmp-token");
                keepAlive.Trigger();

                var source = Path.GetFullPath(args[2]);
                // The acquisition and session ids are fresh GUIDs on every run; SizeInBytes is the
                // source file's length when the file exists, and 0 otherwise.
                var job = scheduler.StartCameraOffloadJobAsync(new StartCameraOffloadJobParameters
                {
                    AcquisitionRunId = run.AcquisitionRunId,
                    AcquisitionId = Guid.NewGuid().ToString(),
                    CameraId = "camera",
                    AcquisitionImageType = AcquisitionImageType.IntegratedImage,
                    Source = source,
                    RelativeLocation = args[3],
                    SizeInBytes = File.Exists(source) ? new FileInfo(source).Length : 0,
                    OffloadAction = CameraOffloadJobAction.CopyAndSave,
                    RegisterAtDMP = true,
                });
                // Wait returns false on a timeout and does not cancel the job; the verb then
                // returns 1 while the using blocks dispose the helpers.
                if (!job.Wait(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("offload job did not end within 30 s");
                    return 1;
                }

                // Result is read only after Wait has returned true; a faulted job would throw
                // AggregateException at this point.
                var model = job.Result;
                Console.WriteLine($"job {model.CameraOffloadJobId} {model.Status}: {model.BytesOffloaded} bytes to {model.AbsoluteAcquisitionFileLocation}");

                // The metadata is keyed by the job id and records the absolute source path and the
                // number of bytes offloaded.
                factory.Get<MetadataProxy>(host, port).SaveMetadata(new MetadataJobParameters
                {
                    EntityType = EntityType.IntegratedImage,
                    EntityId = model.CameraOffloadJobId,
                    Metadata = new[] { PropertyValue.Create("Source", source), PropertyValue.Create("Size", model.BytesOffloaded) },
                }, TimeSpan.FromSeconds(10));
                Console.WriteLine("metadata saved");

                keepAlive.Stop();
                cameraOffload.StopAcquisitionRun(run.AcquisitionRunId, TimeSpan.FromSeconds(10));
                var stopped = cameraOffload.GetAcquisitionRun(run.AcquisitionRunId, TimeSpan.FromSeconds(10));
                Console.WriteLine($"acquisition run {stopped.AcquisitionRunId} {stopped.Status}, {stopped.BytesOffloaded} bytes offloaded");
                // The 500 ms pause gives late updates of the stopped run a chance to be printed
                // before the subscription is removed.
                Thread.Sleep(500);
                updates.Unsubscribe(runCookie);
                // Only a Completed job gives exit code 0; any other final status gives 1.
                return model.Status == CameraOffloadJobStatus.Completed ? 0 : 1;
            }
        }

        /// <summary>
        /// The sequence: start a run and subscribe to it, try subscribing to an unknown run,
        /// offload one file, start a Schedule job and learn its id, subscribe to that job, call
        /// Refresh, stop the job, wait for the scheduler's task, then try two calls against the
        /// stopped job. Exit code 0 needs both a completed copy and a cancelled scheduled task.
        /// </summary>
        [Verb("cos-job", "HOST PORT SOURCE_FILE RELATIVE_PATH  updates of one acquisition run and of one job: offloads the file, then stops a job "
                         + "scheduled only (its scheduler task is cancelled; Refresh before), and the refusals of an unknown run and a stopped job")]
        static int CosJob(string[] args)
        {
            var factory = new ProxyFactory();
            var host = args[0];
            var port = uint.Parse(args[1]);
            var timeout = TimeSpan.FromSeconds(10);
            var cameraOffload = factory.Get<CameraOffloadProxy>(host, port);
            using (var updates = factory.Get<CameraOffloadUpdatesProxy>(host, port))
            using (var scheduler = new CameraOffloadJobScheduler(cameraOffload, updates))
            {
                // Updates are printed for the subscriptions made here (by cookie); the scheduler's own (all jobs) gives the new job's id.
                var cookies = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
                // Completes with the id of the first created job whose action is Schedule;
                // TrySetResult ignores any later ones.
                var scheduledJob = new TaskCompletionSource<string>();
                // Returns the label stored for a cookie, or null for updates that belong to
                // subscriptions not made here.
                string For(string cookie) => cookies.TryGetValue(cookie, out var name) ? name : null;
                updates.Events.AcquisitionRunUpdated += e =>
                {
                    if (For(e.Cookie) != null)
                        Console.WriteLine($"{For(e.Cookie)} update: run {e.AcquisitionRun.Status}, {e.AcquisitionRun.NrOfFinishedOffloads} finished, {e.AcquisitionRun.NrOfInProgressOffloads} in progress, {e.AcquisitionRun.BytesOffloaded} bytes");
                };
                updates.Events.CameraOffloadJobCreated += e =>
                {
                    if (e.CameraOffloadJob.OffloadAction == CameraOffloadJobAction.Schedule)
                        scheduledJob.TrySetResult(e.CameraOffloadJob.CameraOffloadJobId);
                };
                updates.Events.CameraOffloadJobRemoved += e =>
                {
                    if (For(e.Cookie) != null)
                        Console.WriteLine($"{For(e.Cookie)} update: job {e.CameraOffloadJobId} removed");
                };

                // Unlike cos-offload, no session id is set and no keep-alive runs; every call
                // shares the 10 s timeout.
                var run = cameraOffload.StartAcquisitionRun(new StartAcquisitionRunParameters2 { ProviderId = "host" }, timeout);
                cookies[updates.SubscribeToAcquisitionRun(run.AcquisitionRunId)] = "run subscription";
                Console.WriteLine($"acquisition run {run.AcquisitionRunId} started and subscribed to");
                try
                {
                    // A random run id is passed; an InvalidOperationException is printed as a
                    // refusal, and any other exception type is not caught.
                    updates.SubscribeToAcquisitionRun(Guid.NewGuid().ToString());
                }
                catch (InvalidOperationException ex)
                {
                    Console.WriteLine($"refused: {ex.Message}");
                }

                // Local builder for both jobs: each uses the run id and the absolute source path,
                // and they differ only in action and relative location.
                StartCameraOffloadJobParameters Job(CameraOffloadJobAction action, string relative) => new StartCameraOffloadJobParameters
                {
                    AcquisitionRunId = run.AcquisitionRunId,
                    Source = Path.GetFullPath(args[2]),
                    RelativeLocation = relative,
                    OffloadAction = action,
                    AcquisitionImageType = AcquisitionImageType.IntegratedImage,
                };
                var copy = scheduler.StartCameraOffloadJobAsync(Job(CameraOffloadJobAction.CopyAndSave, args[3]));
                if (!copy.Wait(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("offload job did not end within 30 s");
                    return 1;
                }

                Console.WriteLine($"job {copy.Result.CameraOffloadJobId} {copy.Result.Status}: {copy.Result.BytesOffloaded} bytes to {copy.Result.AbsoluteAcquisitionFileLocation}");

                // The second job uses the Schedule action and a relative path with .scheduled
                // appended, so a/b.raw becomes a/b.raw.scheduled; blockUntilScheduled is set to
                // true.
                var pending = scheduler.StartCameraOffloadJobAsync(Job(CameraOffloadJobAction.Schedule, args[3] + ".scheduled"), blockUntilScheduled: true);
                // The job id is taken from the created update handled above; if none arrives
                // within 10 s the verb exits with 1.
                if (!scheduledJob.Task.Wait(timeout))
                {
                    Console.WriteLine("no update of the scheduled job");
                    return 1;
                }

                var jobId = scheduledJob.Task.Result;
                cookies[updates.SubscribeToCameraOffloadJob(jobId)] = "job subscription";
                Console.WriteLine($"job {jobId} {cameraOffload.GetCameraOffloadJob(jobId, timeout).Status} and subscribed to");
                // Refresh is called and, after a 300 ms pause, the task's status is printed, all
                // before the job is stopped.
                scheduler.Refresh();
                Thread.Sleep(300);
                Console.WriteLine($"after Refresh the scheduler's task is {pending.Status}");
                cameraOffload.StopCameraOffloadJob(jobId, timeout);
                Console.WriteLine($"job {jobId} stopped");
                try
                {
                    // Waiting on a cancelled or faulted task throws AggregateException, which is
                    // swallowed here; the status line after it shows how the task ended.
                    pending.Wait(timeout);
                }
                catch (AggregateException)
                {
                }

                Console.WriteLine($"the scheduler's task is {pending.Status}");
                // Stopping the already stopped job again and subscribing to it are each tried in
                // turn; an InvalidOperationException is printed, and other exceptions propagate.
                foreach (var refused in new Action[] { () => cameraOffload.StopCameraOffloadJob(jobId, timeout), () => updates.SubscribeToCameraOffloadJob(jobId) })
                {
                    try
                    {
                        refused();
                    }
                    catch (InvalidOperationException ex)
                    {
                        Console.WriteLine($"refused: {ex.Message}");
                    }
                }

                // After the run is stopped, 300 ms pass before every cookie recorded above is
                // unsubscribed.
                cameraOffload.StopAcquisitionRun(run.AcquisitionRunId, timeout);
                Thread.Sleep(300);
                foreach (var cookie in cookies.Keys)
                {
                    updates.Unsubscribe(cookie);
                }

                return copy.Result.Status == CameraOffloadJobStatus.Completed && pending.IsCanceled ? 0 : 1;
            }
        }

        /// <summary>
        /// A null or empty returned path means no log files and gives exit code 1; otherwise the
        /// saved file's size is printed.
        /// </summary>
        [Verb("cos-logs", "HOST PORT TARGET_ZIP  downloads the log files of the Camera Offload Service")]
        static int CosLogs(string[] args)
        {
            var cameraOffload = new ProxyFactory().Get<CameraOffloadProxy>(args[0], uint.Parse(args[1]));
            var path = cameraOffload.GetLogFilesAsync(args[2]).GetAwaiter().GetResult();
            Console.WriteLine(string.IsNullOrEmpty(path) ? "no log files" : $"log files saved to {path} ({new FileInfo(path).Length} bytes)");
            return string.IsNullOrEmpty(path) ? 1 : 0;
        }

        #endregion

        #region Machine learning (005)

        /// <summary>
        /// SERVER and PORT are read straight from args, so they must come first. Positional
        /// arguments are those not starting with -- and not right after --endpoint or --roi, so
        /// 'srv 80 img.png --endpoint dev 0.5' gives srv, 80, img.png, 0.5 and a pixel size of 0.5.
        /// </summary>
        [Verb("ml-infer", "SERVER PORT IMAGE PIXEL_SIZE [MODEL] [--endpoint DEVICE] [--bitmap] [--async] [--roi X,Y,W,H]  DNN inference on an image file "
                          + "(SERVER like http://127.0.0.1, MODEL lamella-pose by default; GenericDevice with --endpoint; --bitmap: on the image as a Bitmap; --async; --roi: the device line in a region)")]
        static int MlInfer(string[] args)
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            // Returns the argument after the first occurrence of a flag, or null when the flag is
            // absent or comes last.
            string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            var positional = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || (args[i - 1] != "--endpoint" && args[i - 1] != "--roi"))).ToArray();
            var image = positional[2];
            var pixelSize = float.Parse(positional[3], System.Globalization.CultureInfo.InvariantCulture);
            var model = positional.Length > 4 ? positional[4] : "lamella-pose";
            var endpoint = Option("--endpoint") ?? string.Empty;
            // With --bitmap the image file is loaded into a Bitmap and the Bitmap overloads are
            // called; otherwise the file path is passed to the service.
            var bitmap = args.Contains("--bitmap") ? new System.Drawing.Bitmap(image) : null;
            Data data;
            try
            {
                // --roi takes X,Y,W,H as integers, e.g. 10,20,300,40, and runs the device-line
                // call in place of model inference; MODEL, --endpoint and --async play no part on
                // that path.
                if (Option("--roi") != null)
                {
                    var r = Option("--roi").Split(',').Select(int.Parse).ToArray();
                    var roi = new DeviceLineROI { X = r[0], Y = r[1], Width = r[2], Height = r[3] };
                    data = bitmap != null ? service.GetDeviceLineROI<Data>(bitmap, pixelSize, roi) : service.GetDeviceLineROI<Data>(image, pixelSize, roi);
                    Console.WriteLine($"success {data.Success}, device line at y {data.DevicelineY}, max frequency {data.MaxFrequency:0.####E+0}");
                    return data.Success == 1 ? 0 : 1;
                }

                // --async calls the Task-returning methods and blocks on them; the result is the
                // same Data type either way, and an empty endpoint string is passed when
                // --endpoint is absent.
                data = args.Contains("--async")
                    ? (bitmap != null ? service.GetImageInferenceDataAsync<Data>(bitmap, model, pixelSize, endpoint) : service.GetImageInferenceDataAsync<Data>(image, model, pixelSize, endpoint)).GetAwaiter().GetResult()
                    : bitmap != null ? service.GetImageInferenceData<Data>(bitmap, model, pixelSize, endpoint) : service.GetImageInferenceData<Data>(image, model, pixelSize, endpoint);
            }
            catch (JsonException ex)
            {
                // A JsonException raised by the service call is printed as a refusal and gives
                // exit code 1.
                Console.WriteLine($"refused: {ex.Message}");
                return 1;
            }

            // A null result is reported as no answer for the requested model.
            if (data == null)
            {
                Console.WriteLine("no result for this model");
                return 1;
            }

            // Poses may be null, in which case they count as 0; Error and ErrorMessage are added
            // only when Success is not 1.
            Console.WriteLine($"success {data.Success}, {data.Poses?.Count ?? 0} poses, segmentation {(data.SegmentationImage == null ? "none" : $"{data.SegmentationImage.Width}x{data.SegmentationImage.Height}")}"
                              + (data.Success == 1 ? string.Empty : $": {data.Error} : {data.ErrorMessage}"));
            foreach (var pose in data.Poses ?? Enumerable.Empty<PoseWithAza>())
            {
                Console.WriteLine($"  pose {pose.ID}: X {pose.X:0.##} Y {pose.Y:0.##} W {pose.W} H {pose.H} rotation {pose.Rotation} confidence {pose.ConfidenceScore:0.###} AZA ({pose.AZA_X:0.####E+0}, {pose.AZA_Y:0.####E+0})");
            }

            return data.Success == 1 ? 0 : 1;
        }

        /// <summary>Runs one call of the ML web service; a refusal of the server (JsonException) or a bad input file is printed, exit 1.</summary>
        static int MlCall(Func<int> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex) when (ex is JsonException || ex is FileNotFoundException)
            {
                Console.WriteLine($"refused: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Decodes a base64 string into bytes and builds an image from them through an in-memory
        /// stream.
        /// </summary>
        static System.Drawing.Image FromBase64(string base64)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
                return System.Drawing.Image.FromStream(stream);
        }

        /// <summary>
        /// Formats each image as WIDTHxHEIGHT, or none for null: a 640 by 480 image followed by
        /// null gives 640x480, none.
        /// </summary>
        static string Sizes(params System.Drawing.Image[] images) => string.Join(", ", images.Select(i => i == null ? "none" : $"{i.Width}x{i.Height}"));

        /// <summary>
        /// The arguments after ACTION, from args[4] on, form rest. The first of them shaped like
        /// 256x128 sets the desired size to 256 by 128; without one both sizes stay 0.
        /// </summary>
        [Verb("ml-data", "SERVER PORT PROJECT ACTION  a training project's data: upload CLASS IMAGE SEGMENTATION KEYPOINT [NAME] (creates the project) "
                         + "| list | meta | classes | get NAME [WxH] | all [WxH] | delete [NAME]")]
        static int MlData(string[] args) => MlCall(() =>
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            var project = args[2];
            var rest = args.Skip(4).ToArray();
            var size = rest.Select(a => a.Split('x')).FirstOrDefault(a => a.Length == 2 && a.All(n => n.All(char.IsDigit)));
            var details = new ProjectDetails { ProjectName = project, DesiredSizeX = size == null ? 0 : int.Parse(size[0]), DesiredSizeY = size == null ? 0 : int.Parse(size[1]) };
            switch (args[3])
            {
                case "upload":
                    // upload calls CreateProject before uploading, so the project is created on
                    // the way. rest is CLASS IMAGE SEGMENTATION KEYPOINT [NAME], and NAME defaults
                    // to the image file name without its extension, so img/a.png gives a.
                    Console.WriteLine($"projects: {string.Join(", ", service.CreateProject(new Training { ProjectName = project, ClassName = rest[0] }))}");
                    var item = new DataSetItem { DataName = rest.Length > 4 ? rest[4] : Path.GetFileNameWithoutExtension(rest[1]), ImageFileName = rest[1], SegmentationFileName = rest[2], KeypointFileName = rest[3] };
                    var uploaded = service.UploadTrainData(new Training { ProjectName = project, ClassName = rest[0], DataSetList = new System.Collections.Generic.List<DataSetItem> { item } });
                    Console.WriteLine($"uploaded or updated: {string.Join(", ", uploaded)}");
                    break;
                case "list":
                    Console.WriteLine($"data: {string.Join(", ", service.ListData(details))}");
                    break;
                case "meta":
                    Console.WriteLine($"meta data: {string.Join(", ", service.ListMetaData(details).Select(m => m.DataName))}");
                    break;
                case "classes":
                    Console.WriteLine($"classes: {string.Join(", ", service.ListClasses())}");
                    break;
                case "get":
                    // get needs NAME in rest[0]; a size argument after it still sets the desired
                    // size of the returned images.
                    details.DataName = rest[0];
                    var data = service.GetData(details);
                    Console.WriteLine($"{rest[0]}: image, segmentation, key points {Sizes(data.Image, data.SegmentationImage, data.KeyPointImage)}, user tag {data.UserTag ?? "none"}");
                    break;
                case "all":
                    var all = service.GetAllData(details);
                    Console.WriteLine($"{all.Count} items");
                    foreach (var d in all)
                    {
                        Console.WriteLine($"  image, segmentation, key points {Sizes(FromBase64(d.ImageBase64), FromBase64(d.SegmentationImageBase64), FromBase64(d.KeyPointImageBase64))}");
                    }
                    break;
                case "delete":
                    // When NAME is absent, delete sends a null DataName.
                    details.DataName = rest.FirstOrDefault();
                    Console.WriteLine($"deleted: {string.Join(", ", service.DeleteData(details))}");
                    break;
                default:
                    Console.WriteLine($"unknown action {args[3]}");
                    // An unknown action returns 2, so it can be told apart from a refusal, which
                    // returns 1.
                    return 2;
            }

            return 0;
        });

        /// <summary>
        /// train, terminate, reset, apply, promote, demote and delete-model set done and share the
        /// result line below; status and eval print their own output and return 0 directly. MlCall
        /// turns JSON and missing-file errors into exit code 1.
        /// </summary>
        [Verb("ml-training", "SERVER PORT PROJECT ACTION  a project's training life cycle: train | status | terminate | reset | apply | promote | demote | eval | delete-model")]
        static int MlTraining(string[] args) => MlCall(() =>
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            var project = args[2];
            var training = new Training { ProjectName = project };
            var details = new ProjectDetails { ProjectName = project };
            bool done;
            switch (args[3])
            {
                case "train":
                    done = service.TrainDnn(training);
                    break;
                case "status":
                    var status = service.GetTrainingStatus();
                    // Completeness uses the P0 format, so 0.5 prints as 50 with a percent sign,
                    // and ETA prints in seconds with one decimal.
                    Console.WriteLine($"done: {service.IsTrainingDone()}; {string.Join("; ", status.StatusMessages)}{string.Concat(status.ProgressList.Select(p => $"; {p.Name} {p.Completeness:P0}, {p.ETA:0.#} s left"))}");
                    return 0;
                case "terminate":
                    done = service.TerminateTraining();
                    break;
                case "reset":
                    done = service.ResetTraining(details);
                    break;
                case "apply":
                    done = service.ApplyTraining(new ApplyParams { ProjectName = project });
                    break;
                case "promote":
                    done = service.PromoteTraining(training);
                    break;
                case "demote":
                    done = service.DemoteTraining(training);
                    break;
                case "eval":
                    foreach (var result in service.EvalDnn(training))
                    {
                        Console.WriteLine($"{result.DataName}: score {result.Score:0.###}");
                    }
                    return 0;
                case "delete-model":
                    done = service.DeleteModel(details);
                    break;
                default:
                    Console.WriteLine($"unknown action {args[3]}");
                    return 2;
            }

            Console.WriteLine($"{args[3]} {project}: {done}");
            return done ? 0 : 1;
        });

        /// <summary>
        /// NAME is args[3], or null when absent; create, delete and training pass it on as it is.
        /// Every known action returns 0 whatever the service answers, and an unknown one returns 2.
        /// </summary>
        [Verb("ml-device", "SERVER PORT ACTION [NAME]  device definitions and the devices for inference: list | create NAME | delete NAME | training NAME | inference [NAME]")]
        static int MlDevice(string[] args) => MlCall(() =>
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            var name = args.Length > 3 ? args[3] : null;
            switch (args[2])
            {
                case "list":
                    Console.WriteLine($"devices: {string.Join(", ", service.GetDeviceConfiguration().Select(d => d.DeviceName))}");
                    return 0;
                case "create":
                    Console.WriteLine($"created {name}: {service.CreateDevice(new DeviceConfiguration { DeviceName = name })}");
                    return 0;
                case "delete":
                    Console.WriteLine($"deleted {name}: {service.DeleteDevice(name)}");
                    return 0;
                case "training":
                    Console.WriteLine($"training configuration of {service.GetTrainingConfiguration(name).DeviceName}");
                    return 0;
                case "inference":
                    Console.WriteLine($"available: {string.Join(", ", service.GetAvailableDevicesForInference())}");
                    Console.WriteLine($"promoted: {string.Join(", ", service.GetAvailablePromotedDevicesForInference())}");
                    Console.WriteLine($"configurations: {string.Join(", ", service.GetAllDevicesForInferenceConfiguration().Select(c => c.ProjectName))}");
                    if (name != null)
                    {
                        // The configuration of a single device is fetched only when NAME was
                        // given.
                        Console.WriteLine($"configuration of {name}: project {service.GetDeviceForInferenceConfiguration(name).ProjectName}");
                    }
                    return 0;
                default:
                    Console.WriteLine($"unknown action {args[2]}");
                    return 2;
            }
        });

        /// <summary>
        /// Prints the server version, the AZA pixel-size range and at most the last five inference
        /// log lines.
        /// </summary>
        [Verb("ml-info", "SERVER PORT  the ML server's configuration, its AZA configuration and its inference logs")]
        static int MlInfo(string[] args) => MlCall(() =>
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            Console.WriteLine($"server version {service.GetServerConfiguration().Version}");
            var aza = service.GetAZAConfiguration();
            Console.WriteLine($"AZA pixel sizes {aza.MinPixelSize:0.###E+0} .. {aza.MaxPixelSize:0.###E+0} m");
            var logs = service.GetLogsForInference();
            Console.WriteLine($"{logs.Count} log lines");
            foreach (var line in logs.Skip(Math.Max(0, logs.Count - 5)))
            {
                Console.WriteLine($"  {line}");
            }

            return 0;
        });

        /// <summary>
        /// Runs the whole training life cycle with the class name lamella. It is not wrapped in
        /// MlCall, so exceptions from the service propagate.
        /// </summary>
        [Verb("ml-train", "SERVER PORT PROJECT IMAGE SEGMENTATION KEYPOINT  creates a training project, uploads one sample, trains, reads the status, deletes the project")]
        static int MlTrain(string[] args)
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            var project = args[2];
            var projects = service.CreateProject(new Training { ProjectName = project, ClassName = "lamella" });
            Console.WriteLine($"projects: {string.Join(", ", projects)}");
            var uploaded = service.UploadTrainData(new Training
            {
                ProjectName = project,
                ClassName = "lamella",
                DataSetList = new System.Collections.Generic.List<DataSetItem>
                {
                    new DataSetItem { DataName = Path.GetFileNameWithoutExtension(args[3]), ImageFileName = args[3], SegmentationFileName = args[4], KeypointFileName = args[5] }
                }
            });
            Console.WriteLine($"uploaded: {string.Join(", ", uploaded)}");
            Console.WriteLine($"training started: {service.TrainDnn(new Training { ProjectName = project })}");
            // Polls IsTrainingDone every 200 ms while it returns 0, for at most 30 s. The data
            // listing and project deletion follow whether or not training has finished, and the
            // verb always returns 0.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (service.IsTrainingDone() == 0 && DateTime.UtcNow < until)
            {
                var status = service.GetTrainingStatus();
                Console.WriteLine($"status: {string.Join("; ", status.StatusMessages)}");
                Thread.Sleep(200);
            }

            Console.WriteLine($"training done: {service.IsTrainingDone()}");
            Console.WriteLine($"data: {string.Join(", ", service.ListData(new ProjectDetails { ProjectName = project }))}");
            // The project created at the start is deleted at the end of the run.
            Console.WriteLine($"project deleted: {service.DeleteProject(new ProjectDetails { ProjectName = project })}");
            return 0;
        }

        #endregion
    }
}
