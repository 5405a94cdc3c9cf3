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

namespace Host
{
    /// <summary>
    /// Jobs of the web clients: camera offload (003), data management (014), machine learning (005), and the local
    /// servers they talk to (the DMP simulator of 014, the ML stand-in in stubs/MLServer).
    /// </summary>
    static class VerbsWeb
    {
        #region Servers

        [Verb("dmp-server", "PORT_BASE FOLDER [SECONDS] [LOGIN_STATUS]  runs the DMP simulator on 127.0.0.1:PORT_BASE..+3 (import, entity, authorization, storage)")]
        static int DmpServer(string[] args)
        {
            SimulationBehavior.ImportPort = int.Parse(args[0]);
            SimulationBehavior.EntityPort = SimulationBehavior.ImportPort + 1;
            SimulationBehavior.AuthorizationPort = SimulationBehavior.ImportPort + 2;
            SimulationBehavior.StoragePort = SimulationBehavior.ImportPort + 3;
            SimulationBehavior.OffloadDataLocation = Path.GetFullPath(args[1]);
            if (args.Length > 3)
            {
                SimulationBehavior.LoginAuthorizationResponse = (HttpStatusCode)int.Parse(args[3]);
            }

            using (var listener = new SimulatedDMPListener(new SimulatedDMPEntities()))
            {
                listener.NewMessage += Console.WriteLine;
                listener.Start();
                Thread.Sleep(args.Length > 2 ? TimeSpan.FromSeconds(double.Parse(args[2])) : Timeout.InfiniteTimeSpan);
            }

            return 0;
        }

        [Verb("ml-server", "PORT [SECONDS]  runs the machine-learning stand-in on 127.0.0.1:PORT")]
        static int MlServer(string[] args)
        {
            using (var server = new Stubs.MLServer("127.0.0.1", int.Parse(args[0])))
            {
                server.Start();
                Console.WriteLine($"ML stand-in listening on {server.BaseUrl}");
                Thread.Sleep(args.Length > 1 ? TimeSpan.FromSeconds(double.Parse(args[1])) : Timeout.InfiniteTimeSpan);
            }

            return 0;
        }

        #endregion

        #region Data management (014)

        /// <summary>The service URLs of a DMP whose four services listen on PORT_BASE..PORT_BASE+3 of HOST.</summary>
        internal sealed class DmpUrls
        {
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

        static async Task<(AuthenticationService Authentication, IDMPEntities Entities, DMPHttpClient HttpClient)> DmpLogin(string[] args)
        {
            var urls = new DmpUrls(args[0], int.Parse(args[1]));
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

        [Verb("dmp-login", "HOST PORT_BASE USER PASSWORD  logs in at the DMP, refreshes the token and logs out")]
        static int DmpLoginVerb(string[] args)
        {
            var urls = new DmpUrls(args[0], int.Parse(args[1]));
            using (var authentication = new AuthenticationService(new AuthConfig { ClientId = "welteren", AuthorizationUrl = urls.Authorization }, null))
            {
                authentication.Events.GetAccessTokenFailed += reason => Console.WriteLine($"token refused: {reason}");
                authentication.Events.TokenRefreshLoopStatusChanged += s => Console.WriteLine($"refresh loop {s.status}, failures {s.consecutiveFailures}");
                if (!authentication.LoginAsync(args[2], args[3]).GetAwaiter().GetResult())
                {
                    Console.WriteLine("login refused");
                    return 1;
                }

                var first = authentication.AccessToken;
                Console.WriteLine($"logged in: {authentication.IsAuthenticated}, access token {first.Length} chars, refresh token {authentication.RefreshToken.Length} chars");
                var refreshed = authentication.RefreshAsync().GetAwaiter().GetResult();
                Console.WriteLine($"refreshed: {refreshed}, access token {authentication.AccessToken.Length} chars");
                authentication.LogoutAsync().GetAwaiter().GetResult();
                Console.WriteLine($"logged out: {!authentication.IsAuthenticated}");
                return refreshed ? 0 : 1;
            }
        }

        static int WithDmp(string[] args, Func<string, IDMPEntities, DMPHttpClient, int> job)
        {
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
                Console.WriteLine($"  dataset {dataset.Id} {dataset.Name} ({dataset.Status}): {files.Count} files{string.Concat(files.Select(f => $" {Path.Combine(f.Location, f.LocationName)}"))}");
            }

            var thumbnail = entities.Thumbnails.GetAsync(token, datasets.First().Thumbnail).GetAwaiter().GetResult();
            Console.WriteLine(thumbnail == null ? "thumbnail: none" : $"thumbnail {thumbnail.Id}: {thumbnail.FileFormat}, {thumbnail.Bytes.Length} bytes");
            return 0;
        });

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
            Console.WriteLine($"read back: {read.Name}: {read.Description}, sample {read.SampleId}, grid {read.GridId}, updated {read.UpdateDate:O}");
            return 0;
        });

        [Verb("dmp-get-dataset", "HOST PORT_BASE USER PASSWORD DATASET_ID  reads one dataset")]
        static int DmpGetDataset(string[] args) => WithDmp(args, (token, entities, httpClient) =>
        {
            var dataset = entities.Datasets.GetAsync(token, args[4]).GetAwaiter().GetResult();
            Console.WriteLine(dataset == null ? $"dataset {args[4]} not found" : $"dataset {dataset.Id} {dataset.Name} ({dataset.Status}) under step {dataset.ParentId}");
            return dataset == null ? 1 : 0;
        });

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

        [Verb("dmp-offline", "[SEED]  browses the offline DMP entities")]
        static int DmpOffline(string[] args)
        {
            IDMPEntities entities = new SimulatedDMPEntities(args.Length > 0 ? int.Parse(args[0]) : 100);
            var projects = entities.Projects.GetAllAsync(null).GetAwaiter().GetResult().ToList();
            Console.WriteLine($"projects: {projects.Count}, samples: {entities.Samples.GetAllAsync(null).GetAwaiter().GetResult().Count()}, versions: {string.Join(", ", entities.Projects.GetVersionsAsync().GetAwaiter().GetResult().Select(v => $"{v.Key}={v.Value}"))}");
            foreach (var project in projects)
            {
                var experiments = entities.Experiments.GetByParentAsync(null, project.Id).GetAwaiter().GetResult().ToList();
                Console.WriteLine($"  project {project.Id} {project.Name}: {experiments.Count} experiments");
            }

            return 0;
        }

        #endregion

        #region Camera offload (003)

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

        [Verb("cos-offload", "HOST PORT SOURCE_FILE RELATIVE_PATH  runs an acquisition run with keep-alive, offloads one file through the scheduler, saves its metadata")]
        static int CosOffload(string[] args)
        {
            var factory = new ProxyFactory();
            var host = args[0];
            var port = uint.Parse(args[1]);
            var cameraOffload = factory.Get<CameraOffloadProxy>(host, port);
            using (var updates = factory.Get<CameraOffloadUpdatesProxy>(host, port))
            using (var keepAlive = new KeepAliveThread(cameraOffload, TimeSpan.FromMilliseconds(200)))
            using (var scheduler = new CameraOffloadJobScheduler(cameraOffload, updates))
            {
                updates.Events.AcquisitionRunCreated += e => Console.WriteLine($"update: run {e.AcquisitionRun.AcquisitionRunId} created");
                updates.Events.AcquisitionRunUpdated += e => Console.WriteLine($"update: run {e.AcquisitionRun.AcquisitionRunId} {e.AcquisitionRun.Status}, {e.AcquisitionRun.NrOfFinishedOffloads} finished, {e.AcquisitionRun.NrOfFailedOffloads} failed");
                updates.Events.CameraOffloadJobUpdated += e => Console.WriteLine($"update: job {e.CameraOffloadJob.CameraOffloadJobId} {e.CameraOffloadJob.Status}");
                keepAlive.Events.KeepAliveFailed += e => Console.WriteLine($"keep-alive failed for {e.acquisitionRunId}");
                var runCookie = updates.SubscribeToAllAcquisitionRuns();

                var run = cameraOffload.StartAcquisitionRun(new StartAcquisitionRunParameters2 { ProviderId = "host", SessionId = Guid.NewGuid().ToString() }, TimeSpan.FromSeconds(10));
                Console.WriteLine($"acquisition run {run.AcquisitionRunId} started");
                keepAlive.Start(run.AcquisitionRunId, () => "dmp-token");
                keepAlive.Trigger();

                var source = Path.GetFullPath(args[2]);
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
                if (!job.Wait(TimeSpan.FromSeconds(30)))
                {
                    Console.WriteLine("offload job did not end within 30 s");
                    return 1;
                }

                var model = job.Result;
                Console.WriteLine($"job {model.CameraOffloadJobId} {model.Status}: {model.BytesOffloaded} bytes to {model.AbsoluteAcquisitionFileLocation}");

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
                Thread.Sleep(500);
                updates.Unsubscribe(runCookie);
                return model.Status == CameraOffloadJobStatus.Completed ? 0 : 1;
            }
        }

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

        [Verb("ml-infer", "SERVER PORT IMAGE PIXEL_SIZE [MODEL]  DNN inference on an image file (SERVER like http://127.0.0.1, MODEL lamella-pose by default)")]
        static int MlInfer(string[] args)
        {
            var service = new WebService(args[0], long.Parse(args[1]));
            var data = service.GetImageInferenceData<Data>(args[2], args.Length > 4 ? args[4] : "lamella-pose", float.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture));
            if (data == null)
            {
                Console.WriteLine("no result for this model");
                return 1;
            }

            Console.WriteLine($"success {data.Success}, {data.Poses?.Count ?? 0} poses, segmentation {(data.SegmentationImage == null ? "none" : $"{data.SegmentationImage.Width}x{data.SegmentationImage.Height}")}");
            foreach (var pose in data.Poses ?? Enumerable.Empty<PoseWithAza>())
            {
                Console.WriteLine($"  pose {pose.ID}: X {pose.X:0.##} Y {pose.Y:0.##} W {pose.W} H {pose.H} rotation {pose.Rotation} confidence {pose.ConfidenceScore:0.###} AZA ({pose.AZA_X:0.####E+0}, {pose.AZA_Y:0.####E+0})");
            }

            return 0;
        }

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
            var until = DateTime.UtcNow.AddSeconds(30);
            while (service.IsTrainingDone() == 0 && DateTime.UtcNow < until)
            {
                var status = service.GetTrainingStatus();
                Console.WriteLine($"status: {string.Join("; ", status.StatusMessages)}");
                Thread.Sleep(200);
            }

            Console.WriteLine($"training done: {service.IsTrainingDone()}");
            Console.WriteLine($"data: {string.Join(", ", service.ListData(new ProjectDetails { ProjectName = project }))}");
            Console.WriteLine($"project deleted: {service.DeleteProject(new ProjectDetails { ProjectName = project })}");
            return 0;
        }

        #endregion
    }
}
