// Stand-in for the Camera Offload Service (a server no registry serves): answers the HTTP routes
// and the SignalR hub methods that 003 CameraOffloadService.Proxies call, keeps acquisition runs
// and camera offload jobs in memory, really copies/moves/deletes the files a job names into the
// storage root, and pushes the hub updates the scheduler waits for.
// Start: dotnet CameraOffloadServer.dll --urls http://127.0.0.1:PORT --root STORAGE_FOLDER
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using CameraOffloadService.Interfaces;
using CameraOffloadService.Interfaces.AcquisitionRun;
using CameraOffloadService.Interfaces.CameraOffloadInfo;
using CameraOffloadService.Interfaces.CameraOffloadJob;
using CameraOffloadService.Interfaces.MetadataInfo;
using CameraOffloadService.Interfaces.MetadataJob;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
// Value tuples travel as their fields (Item1, Item2, ...), as the client does.
builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.IncludeFields = true);
var state = new ServiceState(Path.GetFullPath(builder.Configuration["root"] ?? Path.Combine(Path.GetTempPath(), "CameraOffloadStorage")),
                             builder.Configuration.GetSection("DMPUrls").GetChildren().ToDictionary(c => c.Key, c => c.Value));
builder.Services.AddSingleton(state);
var app = builder.Build();
state.Hub = app.Services.GetRequiredService<IHubContext<CameraOffloadUpdatesHub>>();

const string cos = "/CameraOffloadService/v1";

app.MapGet(cos + "/info", () => Json.Data(200, new CameraOffloadInfoModel
{
    UpTime = DateTime.UtcNow - state.StartedAtUtc,
    RootStoragePath = state.Root,
    AvailableStorageSpaceInBytes = (ulong)new DriveInfo(Path.GetPathRoot(state.Root)!).AvailableFreeSpace,
    Versions = state.Versions,
}));

app.MapGet(cos + "/configuration", () => Json.Data(200, new ConfigurationModel
{
    RootStoragePath = state.Root,
    DMPUrls = state.DMPUrls,
}));

app.MapPost("/CameraOffloadService/v2/acquisitionruns", async (HttpRequest request) =>
{
    var parameters = await Json.Read<StartAcquisitionRunParameters2>(request);
    if (parameters == null || string.IsNullOrEmpty(parameters.ProviderId))
    {
        return Json.Error(400, "ProviderId can not be null or empty.");
    }

    parameters.AcquisitionRunId = Guid.NewGuid().ToString();
    var now = DateTime.UtcNow;
    var run = new AcquisitionRunModel
    {
        AcquisitionRunId = parameters.AcquisitionRunId,
        ProviderId = parameters.ProviderId,
        SessionId = parameters.SessionId,
        StartJobAtDMP = parameters.StartJobAtDMP,
        DMPDatasetId = parameters.DMPDatasetId,
        DMPEnableQualityMonitoring = parameters.DMPEnableQualityMonitoring,
        Status = AcquisitionRunStatus.Started,
        StartedAtUtc = now,
        LastUpdatedAtUtc = now,
    };
    state.Runs[run.AcquisitionRunId] = run;
    state.Log($"Acquisition run {run.AcquisitionRunId} started by {run.ProviderId}");
    await state.PushRun(Constants.AcquisitionRunCreated, run);
    return Json.Data(201, parameters);
});

app.MapMethods(cos + "/acquisitionruns/{id}", new[] { "PATCH" }, async (string id, HttpRequest request) =>
{
    if (!state.Runs.TryGetValue(id, out var run))
    {
        return Json.Error(404, $"Acquisition run {id} does not exist.");
    }

    var message = await Json.Read<KeepAliveMessage>(request);
    message.ReceivedTimestampInUtc = DateTime.UtcNow;
    run.LastUpdatedAtUtc = message.ReceivedTimestampInUtc;
    state.Log($"Keep-alive for acquisition run {id} sent at {message.SendTimestampInUtc:O}");
    return Json.Data(200, message);
});

app.MapDelete(cos + "/acquisitionruns/{id}", async (string id) =>
{
    if (!state.Runs.TryGetValue(id, out var run))
    {
        return Json.Error(404, $"Acquisition run {id} does not exist.");
    }

    run.Status = AcquisitionRunStatus.Stopped;
    run.StoppedAtUtc = run.LastUpdatedAtUtc = DateTime.UtcNow;
    state.Log($"Acquisition run {id} stopped");
    await state.PushRun(Constants.AcquisitionRunUpdated, run);
    return Results.StatusCode(204);
});

app.MapGet(cos + "/acquisitionruns/{id}", (string id) =>
    state.Runs.TryGetValue(id, out var run) ? Json.Data(200, run) : Json.Error(404, $"Acquisition run {id} does not exist."));

app.MapPost(cos + "/cameraoffloadjobs", async (HttpRequest request) =>
{
    var parameters = await Json.Read<StartCameraOffloadJobParameters>(request);
    if (parameters == null || string.IsNullOrEmpty(parameters.AcquisitionRunId) || !state.Runs.TryGetValue(parameters.AcquisitionRunId, out var run))
    {
        return Json.Error(400, $"Acquisition run {parameters?.AcquisitionRunId} does not exist.");
    }

    if (run.IsCompleted)
    {
        return Json.Error(400, $"Acquisition run {run.AcquisitionRunId} is {run.Status}.");
    }

    parameters.CameraOffloadJobId = Guid.NewGuid().ToString();
    var now = DateTime.UtcNow;
    var relative = parameters.RelativeLocation ?? Path.GetFileName(parameters.Source ?? string.Empty);
    var job = new CameraOffloadJobModel
    {
        AcquisitionRunId = parameters.AcquisitionRunId,
        CameraOffloadJobId = parameters.CameraOffloadJobId,
        AcquisitionId = parameters.AcquisitionId,
        AcquisitionImageType = parameters.AcquisitionImageType,
        Status = CameraOffloadJobStatus.Scheduled,
        CameraId = parameters.CameraId,
        Source = parameters.Source,
        RelativeAcquisitionFileLocation = relative,
        AbsoluteAcquisitionFileLocation = Path.Combine(state.Root, relative),
        SizeInBytes = parameters.SizeInBytes,
        RegisterAtDMP = parameters.RegisterAtDMP,
        Metadata = parameters.Metadata ?? Array.Empty<PropertyValue>(),
        TotalBytesToOffload = parameters.SizeInBytes,
        OffloadAction = parameters.OffloadAction,
        ScheduledAtUtc = now,
        LastUpdatedAtUtc = now,
    };
    state.Jobs[job.CameraOffloadJobId] = job;
    run.NrOfInProgressOffloads++;
    state.Log($"Camera offload job {job.CameraOffloadJobId} scheduled: {job.OffloadAction} {job.Source} -> {job.AbsoluteAcquisitionFileLocation}");
    await state.PushJob(Constants.CameraOffloadJobCreated, job);
    // A job to schedule only stays scheduled; the others run at once.
    if (job.OffloadAction != CameraOffloadJobAction.Schedule)
    {
        _ = Task.Run(() => state.RunJob(job, run));
    }

    return Json.Data(202, parameters);
});

app.MapDelete(cos + "/cameraoffloadjobs/{id}", async (string id) =>
{
    if (!state.Jobs.TryRemove(id, out var job))
    {
        return Json.Error(404, $"Camera offload job {id} does not exist.");
    }

    if (job.OffloadAction == CameraOffloadJobAction.Schedule && state.Runs.TryGetValue(job.AcquisitionRunId, out var run))
    {
        // It never ran: it is no longer in progress.
        run.NrOfInProgressOffloads--;
    }

    state.Log($"Camera offload job {id} removed");
    await state.PushJobRemoved(job);
    return Results.StatusCode(204);
});

app.MapGet(cos + "/cameraoffloadjobs/{id}", (string id) =>
    state.Jobs.TryGetValue(id, out var job) ? Json.Data(200, job) : Json.Error(404, $"Camera offload job {id} does not exist."));

app.MapGet(cos + "/logfiles", () =>
{
    using var zip = new MemoryStream();
    lock (state)
    {
        using var archive = new ZipArchive(zip, ZipArchiveMode.Create, true);
        archive.CreateEntryFromFile(state.LogFile, Path.GetFileName(state.LogFile));
    }

    return Results.File(zip.ToArray(), "application/zip", "CameraOffloadServiceLogs.zip");
});

app.MapGet("/MetadataService/v1/info", () => Json.Data(200, new MetadataInfoModel
{
    UpTime = DateTime.UtcNow - state.StartedAtUtc,
    Versions = state.Versions,
}));

app.MapPost("/MetadataService/v1/metadata", async (HttpRequest request) =>
{
    var parameters = await Json.Read<MetadataJobParameters>(request);
    if (parameters == null || string.IsNullOrEmpty(parameters.EntityId) || parameters.Metadata == null || parameters.Metadata.Count == 0)
    {
        return Json.Error(400, "EntityId and Metadata are required.");
    }

    var folder = Directory.CreateDirectory(Path.Combine(state.Root, "Metadata")).FullName;
    var file = Path.Combine(folder, $"{parameters.EntityType}_{parameters.EntityId}.json");
    await File.WriteAllTextAsync(file, JsonConvert.SerializeObject(parameters.Metadata, Formatting.Indented, new StringEnumConverter()));
    state.Log($"Metadata of {parameters.EntityType} {parameters.EntityId} saved to {file}");
    return Json.Data(202, parameters);
});

app.MapHub<CameraOffloadUpdatesHub>("/" + Constants.SignalRRoutePrefix + "/" + Constants.CameraOffloadUpdatesHub);

app.Run();

/// <summary>
/// The JSON envelope of the service: {"Data": model} on success, {"ErrorMessage": text} on failure.
/// </summary>
static class Json
{
    private static readonly JsonSerializerSettings Settings = new() { Converters = { new StringEnumConverter() } };

    public static IResult Data<T>(int status, T data) =>
        Results.Content(JsonConvert.SerializeObject(new { Data = data }, Settings), "application/json", null, status);

    public static IResult Error(int status, string message) =>
        Results.Content(JsonConvert.SerializeObject(new { ErrorMessage = message }, Settings), "application/json", null, status);

    public static async Task<T> Read<T>(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(), Settings);
    }
}

/// <summary>
/// Runs, jobs and subscriptions of the service, and the work a job does.
/// </summary>
sealed class ServiceState
{
    public ServiceState(string root, IReadOnlyDictionary<string, string> dmpUrls)
    {
        Root = Directory.CreateDirectory(root).FullName;
        DMPUrls = dmpUrls;
        LogFile = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "Logs")).FullName, "CameraOffloadService.log");
        Log($"Camera offload service started, storage root {Root}");
    }

    public string Root { get; }
    public IReadOnlyDictionary<string, string> DMPUrls { get; }
    public string LogFile { get; }
    public DateTime StartedAtUtc { get; } = DateTime.UtcNow;
    public IReadOnlyDictionary<string, string> Versions { get; } = new Dictionary<string, string>
    {
        [Constants.CameraOffloadService] = Assembly.GetExecutingAssembly().GetName().Version!.ToString(),
    };
    public ConcurrentDictionary<string, AcquisitionRunModel> Runs { get; } = new();
    public ConcurrentDictionary<string, CameraOffloadJobModel> Jobs { get; } = new();
    /// <summary>Cookie -> subscription.</summary>
    public ConcurrentDictionary<string, Subscription> Subscriptions { get; } = new();
    public IHubContext<CameraOffloadUpdatesHub> Hub { get; set; }

    public void Log(string line)
    {
        lock (this)
        {
            File.AppendAllText(LogFile, $"{DateTime.UtcNow:O} {line}{Environment.NewLine}");
        }
    }

    public async Task RunJob(CameraOffloadJobModel job, AcquisitionRunModel run)
    {
        job.Status = CameraOffloadJobStatus.Running;
        job.StartedAtUtc = job.LastUpdatedAtUtc = DateTime.UtcNow;
        await PushJob(Constants.CameraOffloadJobUpdated, job);
        try
        {
            var target = job.AbsoluteAcquisitionFileLocation;
            // A relative source lies in the storage root (the files a Gatan camera writes there).
            var source = job.Source == null ? null : Path.Combine(Root, job.Source);
            switch (job.OffloadAction)
            {
                case CameraOffloadJobAction.Delete:
                    File.Delete(source);
                    break;
                case CameraOffloadJobAction.Move:
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Move(source, target, true);
                    break;
                case CameraOffloadJobAction.Register:
                    // The file already stands in the storage (at the source when one is named); it is only registered.
                    target = source ?? target;
                    if (!File.Exists(target) || !Path.GetFullPath(target).StartsWith(Root + Path.DirectorySeparatorChar))
                    {
                        throw new FileNotFoundException($"{target} does not exist in the storage.");
                    }
                    break;
                default:
                    if (source == null)
                    {
                        // No source: the camera writes the file into the storage itself (fractions, Source_TFS); wait for it.
                        for (var waited = 0; !File.Exists(target) && waited < 50; waited++) await Task.Delay(100);
                        if (!File.Exists(target)) throw new FileNotFoundException($"{target} was not written.");
                        break;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(source, target, true);
                    break;
            }

            var now = DateTime.UtcNow;
            job.BytesOffloaded = File.Exists(target) ? new FileInfo(target).Length : 0;
            job.Offloaded = job.OffloadAction != CameraOffloadJobAction.Delete;
            job.OffloadedAtUtc = now;
            job.AcquisitionFileId = Guid.NewGuid().ToString();
            job.Status = CameraOffloadJobStatus.Completed;
            job.FinishedAtUtc = job.LastUpdatedAtUtc = now;
            run.NrOfFinishedOffloads++;
            run.BytesOffloaded += (ulong)job.BytesOffloaded;
            run.TimeSpentOffloading += job.TimeSpentOffloading;
            Log($"Camera offload job {job.CameraOffloadJobId} completed, {job.BytesOffloaded} bytes");
        }
        catch (Exception ex)
        {
            job.Status = CameraOffloadJobStatus.Failed;
            job.FinishedAtUtc = job.LastUpdatedAtUtc = DateTime.UtcNow;
            run.NrOfFailedOffloads++;
            Log($"Camera offload job {job.CameraOffloadJobId} failed: {ex.Message}");
        }

        run.NrOfInProgressOffloads--;
        run.LastUpdatedAtUtc = DateTime.UtcNow;
        await PushJob(Constants.CameraOffloadJobUpdated, job);
        if (job.Status == CameraOffloadJobStatus.Completed && job.RegisterAtDMP)
        {
            var file = new AcquisitionFileModel
            {
                AcquisitionRunId = job.AcquisitionRunId,
                CameraOffloadJobId = job.CameraOffloadJobId,
                AcquisitionFileId = job.AcquisitionFileId,
                AcquisitionImageType = job.AcquisitionImageType,
                AbsoluteAcquisitionFileLocation = job.AbsoluteAcquisitionFileLocation,
                RelativeAcquisitionFileLocation = job.RelativeAcquisitionFileLocation,
                BytesOffloaded = job.BytesOffloaded,
            };
            foreach (var (cookie, connectionId) in Receivers(SubscriptionKind.Job, job.CameraOffloadJobId))
            {
                await Hub.Clients.Client(connectionId).SendAsync(Constants.AcquisitionFileRegistered, (cookie, file));
            }
        }

        await PushRun(Constants.AcquisitionRunUpdated, run);
    }

    public async Task PushRun(string method, AcquisitionRunModel run)
    {
        foreach (var (cookie, connectionId) in Receivers(SubscriptionKind.Run, run.AcquisitionRunId))
        {
            await Hub.Clients.Client(connectionId).SendAsync(method, (cookie, run));
        }
    }

    public async Task PushJob(string method, CameraOffloadJobModel job)
    {
        foreach (var (cookie, connectionId) in Receivers(SubscriptionKind.Job, job.CameraOffloadJobId))
        {
            await Hub.Clients.Client(connectionId).SendAsync(method, (cookie, job));
        }
    }

    public async Task PushJobRemoved(CameraOffloadJobModel job)
    {
        foreach (var (cookie, connectionId) in Receivers(SubscriptionKind.Job, job.CameraOffloadJobId))
        {
            await Hub.Clients.Client(connectionId).SendAsync(Constants.CameraOffloadJobRemoved, (cookie, job.CameraOffloadJobId, job.AcquisitionFileId));
        }
    }

    private List<(string Cookie, string ConnectionId)> Receivers(SubscriptionKind kind, string id) =>
        Subscriptions.Where(s => s.Value.Kind == kind && (s.Value.Id == null || s.Value.Id == id))
                     .Select(s => (s.Key, s.Value.ConnectionId)).ToList();
}

enum SubscriptionKind { Run, Job }

/// <summary>One subscription of a hub connection; a null Id means all runs or all jobs.</summary>
sealed record Subscription(string ConnectionId, SubscriptionKind Kind, string Id);

/// <summary>
/// The CameraOffloadUpdates hub: subscribe to all or one run/job, unsubscribe by cookie.
/// </summary>
sealed class CameraOffloadUpdatesHub : Hub
{
    private readonly ServiceState state;

    public CameraOffloadUpdatesHub(ServiceState state) => this.state = state;

    public string SubscribeToAllAcquisitionRuns() => Add(SubscriptionKind.Run, null);

    public string SubscribeToAllCameraOffloadJobs() => Add(SubscriptionKind.Job, null);

    public (bool Success, string Cookie, string ErrorMessage) SubscribeToAcquisitionRun(string acquisitionRunId) =>
        state.Runs.ContainsKey(acquisitionRunId ?? string.Empty)
            ? (true, Add(SubscriptionKind.Run, acquisitionRunId), null)
            : (false, null, $"Acquisition run {acquisitionRunId} does not exist.");

    public (bool Success, string Cookie, string ErrorMessage) SubscribeToCameraOffloadJob(string cameraOffloadJobId) =>
        state.Jobs.ContainsKey(cameraOffloadJobId ?? string.Empty)
            ? (true, Add(SubscriptionKind.Job, cameraOffloadJobId), null)
            : (false, null, $"Camera offload job {cameraOffloadJobId} does not exist.");

    public void Unsubscribe(string cookie) => state.Subscriptions.TryRemove(cookie ?? string.Empty, out _);

    public override Task OnDisconnectedAsync(Exception exception)
    {
        foreach (var cookie in state.Subscriptions.Where(s => s.Value.ConnectionId == Context.ConnectionId).Select(s => s.Key).ToList())
        {
            state.Subscriptions.TryRemove(cookie, out _);
        }

        return base.OnDisconnectedAsync(exception);
    }

    private string Add(SubscriptionKind kind, string id)
    {
        var cookie = Guid.NewGuid().ToString();
        state.Subscriptions[cookie] = new Subscription(Context.ConnectionId, kind, id);
        return cookie;
    }
}
