/*
 * Runs an HttpListener on local ports taken from SimulationBehavior and imitates the DMP
 * authorization, import, entity, storage and metadata services. The constructor registers one URL
 * prefix per service path, but it does not start listening. Start opens the listener and queues a
 * single asynchronous accept. ProcessIncomingRequest then picks a handler by matching the request
 * path, sends back either a string or a file, and calls Start again to accept the next request.
 * Requests are therefore served one after another in a loop. Status and errors are reported
 * through the NewMessage event instead of being thrown, so a failing request does not stop the
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using Core.Shared.DMPProxies.Simulation.Handlers;
using Core.Shared.Utilities;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;

namespace Core.Shared.DMPProxies.Simulation
{
    /// <summary>
    /// Fake web service listener so that the UI can be tested without needing a controller etc.
    /// </summary>
    /// <seealso cref="DisposableObjectBase" />
    public class SimulatedDMPListener : DisposableObjectBase
    {
        #region Privates

        /// <summary>
        /// The shared entity store handed to every EntitiesHandler, so all entity requests read the
        /// same simulated data.
        /// </summary>
        private IDMPEntities DMPEntities { get; }

        /// <summary>
        /// Created in the constructor and closed in Dispose.
        /// </summary>
        private HttpListener Listener { get; }

        #region Endpoints

        #region Authorization Endpoint

        private string AuthorizationBaseURL => $"http://{SimulationBehavior.ListenerHost}:{SimulationBehavior.AuthorizationPort}";
        private string AuthorizationLocalPath => "api/authorization";
        /// <summary>
        /// Each prefix ends in "/" because HttpListener requires prefixes to end with a slash. The
        /// same holds for every endpoint below.
        /// </summary>
        private string AuthorizationEndPoint => $"{AuthorizationBaseURL}/{AuthorizationLocalPath}/";

        #endregion

        #region Import Offload

        /// <summary>
        /// Import files and import jobs share this one host and port and differ only by path.
        /// </summary>
        private string ImportEndpoint => $"http://{SimulationBehavior.ListenerHost}:{SimulationBehavior.ImportPort}";
        private string FilesLocalPath => "api/import/files";
        private string JobsLocalPath => "api/import/jobs";
        private string FilesEndpoint => $"{ImportEndpoint}/{FilesLocalPath}/";
        private string JobsEndpoint => $"{ImportEndpoint}/{JobsLocalPath}/";

        #endregion

        #region Entity

        private string EntityEndpoint => $"http://{SimulationBehavior.ListenerHost}:{SimulationBehavior.EntityPort}";
        /// <summary>
        /// Each local path is used twice: to build the listener prefix, and later for routing by
        /// substring match in ProcessIncomingRequest.
        /// </summary>
        private string ProjectsEntityLocalPath => "api/entity/api/projects";
        private string ExperimentsEntityLocalPath => "api/entity/api/experiments";
        private string WorkflowsEntityLocalPath => "api/entity/api/workflows";
        private string StepsEntityLocalPath => "api/entity/api/steps";
        private string DatasetsEntityLocalPath => "api/entity/api/datasets";
        private string FilesEntityLocalPath => "api/entity/api/files";
        private string GridsEntityLocalPath => "api/entity/api/grids";
        private string SamplesEntityLocalPath => "api/entity/api/samples";
        private string PropertiesEntityLocalPath => "api/entity/api/properties";
        /// <summary>
        /// Metadata is served on the entity port but under its own path root.
        /// </summary>
        private string MetadataLocalPath => "api/metadata/metadata";
        private string ProjectsEntityEndpoint => $"{EntityEndpoint}/{ProjectsEntityLocalPath}/";
        private string ExperimentsEntityEndpoint => $"{EntityEndpoint}/{ExperimentsEntityLocalPath}/";
        private string WorkflowsEntityEndpoint => $"{EntityEndpoint}/{WorkflowsEntityLocalPath}/";
        private string StepsEntityEndpoint => $"{EntityEndpoint}/{StepsEntityLocalPath}/";
        private string DatasetsEntityEndpoint => $"{EntityEndpoint}/{DatasetsEntityLocalPath}/";
        private string FilesEntityEndpoint => $"{EntityEndpoint}/{FilesEntityLocalPath}/";
        private string GridsEntityEndpoint => $"{EntityEndpoint}/{GridsEntityLocalPath}/";
        private string SamplesEntityEndpoint => $"{EntityEndpoint}/{SamplesEntityLocalPath}/";
        private string PropertiesEntityEndpoint => $"{EntityEndpoint}/{PropertiesEntityLocalPath}/";
        private string MetadataEndpoint => $"{EntityEndpoint}/{MetadataLocalPath}/";

        #endregion

        #region Storage

        /// <summary>
        /// Requests to this storage path are answered by the thumbnail entity handler.
        /// </summary>
        private string StorageEndpoint => $"http://{SimulationBehavior.ListenerHost}:{SimulationBehavior.StoragePort}";
        private string FilesStorageLocalPath => "api/storage/files";
        private string FilesStorageEndpoint => $"{StorageEndpoint}/{FilesStorageLocalPath}/";

        #endregion

        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Occurs when a new message is retrieved.
        /// </summary>
        public event Action<string> NewMessage = (e) => { };

        #endregion

        #region Properties

        /// <summary>
        /// A single list passed to every JobsRequestHandler, so job registrations persist across
        /// requests and can be read from outside.
        /// </summary>
        public List<string> RegisteredJobs { get; } = new List<string>();

        #endregion

        #region Constructor

        /// <summary>
        /// Only builds the listener and registers its prefixes; Start must be called before any
        /// request is served.
        /// </summary>
        public SimulatedDMPListener(IDMPEntities dmpEntities)
        {
            DMPEntities = dmpEntities;
            Listener = new HttpListener();
            // Every service path must be registered as a prefix here, or the listener never
            // receives its requests even if a routing branch exists.
            Listener.Prefixes.Add(FilesEndpoint);
            Listener.Prefixes.Add(JobsEndpoint);

            #region Entity URLs

            Listener.Prefixes.Add(ProjectsEntityEndpoint);
            Listener.Prefixes.Add(ExperimentsEntityEndpoint);
            Listener.Prefixes.Add(WorkflowsEntityEndpoint);
            Listener.Prefixes.Add(StepsEntityEndpoint);
            Listener.Prefixes.Add(DatasetsEntityEndpoint);
            Listener.Prefixes.Add(FilesEntityEndpoint);
            Listener.Prefixes.Add(GridsEntityEndpoint);
            Listener.Prefixes.Add(SamplesEntityEndpoint);
            Listener.Prefixes.Add(PropertiesEntityEndpoint);

            #endregion

            #region Authorization URLs

            // Authorization is served on its own port.
            Listener.Prefixes.Add(AuthorizationEndPoint);

            #endregion

            #region Client API URLs

            // The storage prefix is registered apart from the entity prefixes although it is
            // routed to an entity handler.
            Listener.Prefixes.Add(FilesStorageEndpoint);

            #endregion

            #region Client API URLs

            // Metadata shares the entity port; it is registered last, but order is irrelevant
            // because routing is done by path.
            Listener.Prefixes.Add(MetadataEndpoint);

            #endregion
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts listening.
        /// </summary>
        public void Start()
        {
            // Once disposed, Start does nothing, so no new accept is queued.
            if (IsDisposed)
            {
                return;
            }

            try
            {
                // Start runs again after every request. This check skips the restart and the
                // startup message when already listening, so only the accept is queued again.
                if (!Listener.IsListening)
                {
                    Listener.Start();
                    NewMessage($"Listener started:"
                               + $"{Environment.NewLine}Authorization URL: {AuthorizationEndPoint}"
                               + $"{Environment.NewLine}Project Entities URL: {ProjectsEntityEndpoint}"
                               + $"{Environment.NewLine}Experiment Entities URL: {ExperimentsEntityEndpoint}"
                               + $"{Environment.NewLine}Workflow Entities URL: {WorkflowsEntityEndpoint}"
                               + $"{Environment.NewLine}Workstep Entities URL: {StepsEntityEndpoint}"
                               + $"{Environment.NewLine}Dataset Entities URL: {DatasetsEntityEndpoint}"
                               + $"{Environment.NewLine}File Entities URL: {FilesEntityEndpoint}"
                               + $"{Environment.NewLine}Grid Entities URL: {GridsEntityEndpoint}"
                               + $"{Environment.NewLine}Sample Entities URL: {SamplesEntityEndpoint}"
                               + $"{Environment.NewLine}Properties Entities URL: {PropertiesEntityEndpoint}"
                               + $"{Environment.NewLine}Import Jobs URL: {JobsEndpoint}"
                               + $"{Environment.NewLine}Import Files URL: {FilesEndpoint}"
                               + $"{Environment.NewLine}Thumbnails URL: {FilesStorageEndpoint}"
                               + $"{Environment.NewLine}Metadata URL: {MetadataEndpoint}"
                               + $"{Environment.NewLine}");
                }

                // Queues exactly one pending accept and passes the listener as state, which the
                // callback reads back from AsyncState.
                Listener.BeginGetContext(ProcessIncomingRequest, Listener);
            }
            catch (HttpListenerException ex)
            {
                // Compares the exception text literally, so any other wording falls through to the
                // generic error report.
                if (ex.Message == "Access is denied")
                {
                    NewMessage("ERROR: You need to start this tool As Administrator");
                }
                else
                {
                    ReportError(ex);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Processes a request.
        /// </summary>
        /// <param name="result">The incoming request.</param>
        private void ProcessIncomingRequest(IAsyncResult result)
        {
            // The response stays null until a context is obtained. The status defaults to
            // BadRequest, so a request that fails before a handler returns gets a 400 with no
            // body.
            HttpListenerResponse response = null;
            var statusCode = HttpStatusCode.BadRequest;
            object contentResult = null;

            try
            {
                // Returning here also skips the Start call at the end, which ends the accept loop
                // after disposal.
                if (!(result.AsyncState is HttpListener listener) || IsDisposed)
                {
                    return;
                }

                // Completes the accept started in Start and yields the request and response pair.
                var context = listener.EndGetContext(result);
                response = context.Response;

                var request = context.Request;

                var localPath = request.Url.LocalPath;

                RequestHandler handler;

                // The first matching branch wins, since matching uses Contains. A new path that
                // contains an existing one as a substring must be placed before it.
                if (localPath.Contains(FilesLocalPath))
                {
                    handler = new FilesRequestHandler(NewMessage);
                }
                else if (localPath.Contains(JobsLocalPath))
                {
                    // Passes the shared RegisteredJobs list so registrations survive this handler
                    // instance.
                    handler = new JobsRequestHandler(NewMessage, RegisteredJobs);
                }
                #region Entities

                else if (localPath.Contains(ProjectsEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Project, NewMessage);
                }
                else if (localPath.Contains(ExperimentsEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Experiment, NewMessage);
                }
                else if (localPath.Contains(WorkflowsEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Workflow, NewMessage);
                }
                else if (localPath.Contains(StepsEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Step, NewMessage);
                }
                else if (localPath.Contains(DatasetsEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Dataset, NewMessage);
                }
                else if (localPath.Contains(FilesEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.File, NewMessage);
                }
                else if (localPath.Contains(GridsEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Grid, NewMessage);
                }
                else if (localPath.Contains(SamplesEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Sample, NewMessage);
                }
                else if (localPath.Contains(PropertiesEntityLocalPath))
                {
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Property, NewMessage);
                }
                else if (localPath.Contains(FilesStorageLocalPath))
                {
                    // Storage file requests are answered as thumbnail entities.
                    handler = new EntitiesHandler(DMPEntities, EntityTypes.Thumbnail, NewMessage);
                }

                #endregion

                else if (localPath.Contains(AuthorizationLocalPath))
                {
                    handler = new AuthorizationHandler(NewMessage);
                }
                else if (localPath.Contains(MetadataLocalPath))
                {
                    handler = new MetadataHandler(NewMessage);
                }
                else
                {
                    // Throwing sends control to the catch below, which logs the message, so the
                    // caller gets a 400 with an empty body.
                    throw new NotSupportedException($"Received a request for a non-existing endpoint: {request.Url.LocalPath}");
                }

                (statusCode, contentResult) = handler.ProcessRequest(request);
            }
            catch (Exception ex)
            {
                // If ProcessRequest throws, the tuple is never assigned, so statusCode stays
                // BadRequest and contentResult stays null.
                NewMessage("ERROR: " + ex.Message);
            }

            try
            {
                // The response is null when getting the context failed, and then there is nothing
                // to reply to.
                if (response != null)
                {
                    // FileContent is sent as an attachment. Any other result is passed as a
                    // string, so a non-string object becomes null and yields a reply with no body.
                    if (contentResult is FileContent fileContent)
                    {
                        SendFileResponse(response, (int) statusCode, fileContent);
                    }
                    else
                    {
                        SendResponse(response, (int) statusCode, contentResult as string);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }

            // Queues the next accept, whether this request succeeded or failed.
            Start();
        }

        ///  <summary>
        ///  Sends a response back to the request caller.
        ///  </summary>
        ///  <param name="response">Where to send.</param>
        /// <param name="responseCode">The HTTP status code.</param>
        ///  <param name="contents">The contents.</param>
        private static void SendResponse(HttpListenerResponse response, int responseCode, string contents)
        {
            // Clears the headers, then adds Server and Date with empty values.
            response.Headers.Clear();
            response.SendChunked = false;
            response.StatusCode = responseCode;
            response.StatusDescription = responseCode.ToString();
            
            response.Headers.Add("Server", string.Empty);
            response.Headers.Add("Date", string.Empty);
            
            // With null or empty contents, only the status line and headers are sent.
            if(!String.IsNullOrEmpty(contents))
            {
                var buffer = Encoding.UTF8.GetBytes(contents);
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
            }

            // Closing the response completes the reply to the caller.
            response.Close();
        }

        /// <summary>
        /// Sends a file back to the request caller as an attachment.
        /// </summary>
        /// <param name="response">Where to send.</param>
        /// <param name="responseCode">The HTTP status code.</param>
        /// <param name="fileContent">The file to send.</param>
        private static void SendFileResponse(HttpListenerResponse response, int responseCode, FileContent fileContent)
        {
            // Unlike SendResponse, this method leaves the existing headers in place.
            response.SendChunked = false;
            response.StatusCode = responseCode;
            response.StatusDescription = responseCode.ToString();

            // If the file content or its name is null, only the status is sent with an empty body.
            // Content-Length is the byte count of the file.
            if (fileContent?.FileName != null)
            {
                response.ContentLength64 = fileContent.Bytes.Length;
                response.ContentType = FileFormatExtensions.ToContentType(fileContent.FileFormat);
                // The Content-Disposition header marks the body as an attachment named after
                // fileContent.FileName.
                response.AddHeader(Core.Shared.Utilities.Constants.ContentDisposition, "attachment; filename=" + fileContent.FileName);
                response.OutputStream.Write(fileContent.Bytes, 0, fileContent.Bytes.Length);
            }

            // Closing the output stream is what ends this reply, since the response object itself
            // is not closed here.
            response.OutputStream.Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls return early.
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Closing the listener stops it from taking new requests; base.Dispose then marks
                // the object disposed, which ProcessIncomingRequest and Start check.
                Listener?.Close();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Every error goes through NewMessage with an "ERROR: " prefix and is never rethrown.
        /// </summary>
        private void ReportError(Exception e) => NewMessage("ERROR: " + e.Message);
        #endregion
    }
}
