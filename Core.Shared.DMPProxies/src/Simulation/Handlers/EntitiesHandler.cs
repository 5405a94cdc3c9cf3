/*
 * Serves simulated entity API requests by reading the requested data from an IDMPEntities source
 * and returning it as JSON. One handler instance covers one EntityTypes value, and ProcessRequest
 * switches on it. It picks the single-item, list or write path from the last URL segment, the
 * query string and the HTTP method, blocks on the source's task, and takes the status code from
 * SimulationBehavior. ConstructResponse and ShowReturnedEntities log the client, endpoint and
 * returned names through DisplayMessage before the JSON is produced. After any branch the reply is
 * held back by ConnectionDelay milliseconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Newtonsoft.Json;
using Core.Shared.Utilities.Extensions;
using Core.Shared.DMPProxies.Models;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.Utilities.FileAndDisk;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public class EntitiesHandler : RequestHandler
    {
        /// <summary>
        /// Passed as the token argument on every data source call; it is the same text
        /// AuthorizationHandler returns as access_token.
        /// </summary>
        private const string Token = "Token";
        private IDMPEntities DMPEntities { get; }
        /// <summary>
        /// Public and settable, so the branch ProcessRequest takes can be changed after
        /// construction.
        /// </summary>
        public EntityTypes Type { get; set; }

        public override (HttpStatusCode responseCode, object responseMessage) ProcessRequest(HttpListenerRequest request)
        {
            HttpStatusCode responseCode;
            object responseMessage;
            // Every source call below waits with .Result or .Wait(), so a failing task throws an
            // AggregateException out of ProcessRequest instead of producing a status code.
            switch (Type)
            {
                case EntityTypes.Project:
                    // Uri.Segments keeps the trailing slash on all but the last segment: for
                    // /projects/p1 the last segment is p1 and one project is fetched, while for
                    // /projects it is projects and the full list is returned.
                    var projectParameter = request.Url.Segments.Last();
                    if (!projectParameter.Contains("projects"))
                    {
                        var project = DMPEntities.Projects.GetAsync(Token, projectParameter).Result;
                        responseMessage = ConstructResponse(request, entity: project);
                        responseCode = SimulationBehavior.GetProjectsRequestResponse;
                    }
                    else
                    {
                        var projects = DMPEntities.Projects.GetAllAsync(Token).Result;
                        responseMessage = ConstructResponse(request, entities: projects);
                        responseCode = SimulationBehavior.GetProjectsRequestResponse;
                    }
                    break;
                case EntityTypes.Experiment:
                    // Experiments are only listed by parent: for ?projectId=7 the source is asked
                    // for the children of 7, and without the parameter the id passed is null.
                    var projectId = request.QueryString["projectId"];
                    var experiments = DMPEntities.Experiments.GetByParentAsync(Token, projectId).Result;
                    responseMessage = ConstructResponse(request, entities: experiments);
                    responseCode = SimulationBehavior.GetExperimentsRequestResponse;
                    break;
                case EntityTypes.Workflow:
                    // Same pattern one level down: workflows are listed for the experimentId query
                    // value.
                    var experimentId = request.QueryString["experimentId"];
                    var workflows = DMPEntities.Workflows.GetByParentAsync(Token, experimentId).Result;
                    responseMessage = ConstructResponse(request, entities: workflows);
                    responseCode = SimulationBehavior.GetWorkflowsRequestResponse;
                    break;
                case EntityTypes.Step:
                    // Steps are listed for the workflowId query value.
                    var workflowId = request.QueryString["workflowId"];
                    var steps = DMPEntities.Steps.GetByParentAsync(Token, workflowId).Result;
                    responseMessage = ConstructResponse(request, entities: steps);
                    responseCode = SimulationBehavior.GetStepsRequestResponse;
                    break;
                case EntityTypes.Dataset:
                    // The last segment and the method decide the case. An id with GET reads, an id
                    // with PATCH updates, and an id with any other method gets an empty body. The
                    // collection with POST creates, and the collection with any other method lists
                    // by stepId.
                    var dataset = request.Url.Segments.Last();
                    if (!dataset.Contains("datasets"))
                    {
                        if (request.HttpMethod == "GET")
                        {
                            var datasetObject = DMPEntities.Datasets.GetAsync(Token, dataset).Result;
                            responseMessage = ConstructResponse(request, entity: datasetObject);
                            responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                        }
                        else if (request.HttpMethod == "PATCH")
                        {
                            // The request body is parsed strictly into a DatasetModel; the reply
                            // body is empty and only the parsed dataset's name is logged.
                            var datasetObject = GetDatasetContents<DatasetModel>(request);
                            // The update task is waited on, so the response is sent after it
                            // finishes and its failures surface as an AggregateException.
                            DMPEntities.Datasets.UpdateDatasetAsync(Token, datasetObject).Wait();
                            responseMessage = string.Empty;
                            ShowReturnedEntities(request, entity: datasetObject);
                            responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                        }
                        else
                        {
                            // Other methods on a single dataset do nothing and return an empty
                            // body with the datasets status code.
                            responseMessage = string.Empty;
                            responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                        }
                    }
                    else if (dataset.Contains("datasets") && request.HttpMethod == "POST")
                    {
                        // The body must parse as a DatasetWithParentModel, and its StepId decides
                        // which step the new dataset is created under; the created dataset is
                        // serialized back.
                        var datasetObject = GetDatasetContents<DatasetWithParentModel>(request);
                        var datasetResult = DMPEntities.Datasets.CreateDatasetAsync(Token, datasetObject.StepId, datasetObject).Result;
                        responseMessage = ConstructResponse(request, entity: datasetResult);
                        responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                    }
                    else
                    {
                        // Any other request on the collection lists datasets by the stepId query
                        // value.
                        var stepId = request.QueryString["stepId"];
                        var datasets = DMPEntities.Datasets.GetByParentAsync(Token, stepId).Result;
                        responseMessage = ConstructResponse(request, entities: datasets);
                        responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                    }
                    break;
                case EntityTypes.File:
                    var fileParameter = request.Url.Segments.Last();
                    if (!fileParameter.Contains("files"))
                    {
                        if (request.HttpMethod == "GET")
                        {
                            // A single file is looked up through the file source by its id.
                            var file = DMPEntities.Files.GetAsync(Token, fileParameter).Result;
                            responseMessage = ConstructResponse(request, entity: file);
                            // File replies take their status from GetDatasetsRequestResponse, so
                            // changing that value also changes these.
                            responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                        }
                        else
                        {
                            // Non-GET requests on a single file return an empty body.
                            responseMessage = string.Empty;
                            responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                        }
                    }
                    else
                    {
                        // On the files collection, files are listed by the datasetId query value.
                        var datasetId = request.QueryString["datasetId"];
                        var files = DMPEntities.Files.GetByParentAsync(Token, datasetId).Result;
                        responseMessage = ConstructResponse(request, entities: files);
                        responseCode = SimulationBehavior.GetDatasetsRequestResponse;
                    }
                    break;
                case EntityTypes.Grid:
                    var gridParameter = request.Url.Segments.Last();
                    // Grid lookups fall through three cases. A grid id in the last segment fetches
                    // that grid; otherwise a non-blank sampleId lists that sample's grids;
                    // otherwise all grids are returned. For /grids?sampleId=s1 the second case
                    // runs.
                    var sampleParameter = request.QueryString["sampleId"];
                    if (!gridParameter.Contains("grids"))
                    {
                        var grid = DMPEntities.Grids.GetAsync(Token, gridParameter).Result;
                        responseMessage = ConstructResponse(request, entity: grid);
                    }
                    else if (!string.IsNullOrWhiteSpace(sampleParameter))
                    {
                        var grids = DMPEntities.Grids.GetByParentAsync(Token, sampleParameter).Result;
                        responseMessage = ConstructResponse(request, entities: grids);
                    }
                    else
                    {
                        var grids = DMPEntities.Grids.GetAllAsync(Token).Result;
                        responseMessage = ConstructResponse(request, entities: grids);
                    }
                    // Set once after the branches because all three grid cases share the same
                    // configured code.
                    responseCode = SimulationBehavior.GetGridsRequestResponse;
                    break;
                case EntityTypes.Sample:
                    // As with projects: an id segment fetches one sample, and the samples segment
                    // returns all of them.
                    var sampleIdentifier = request.Url.Segments.Last();
                    if (!sampleIdentifier.Contains("samples"))
                    {
                        var sample = DMPEntities.Samples.GetAsync(Token, sampleIdentifier).Result;
                        responseMessage = ConstructResponse(request, entity: sample);
                        responseCode = SimulationBehavior.GetSamplesRequestResponse;
                    }
                    else
                    {
                        var samples = DMPEntities.Samples.GetAllAsync(Token).Result;
                        responseMessage = ConstructResponse(request, entities: samples);
                        responseCode = SimulationBehavior.GetSamplesRequestResponse;
                    }
                    break;
                case EntityTypes.Property:
                    // Properties are only logged; the reply body is always empty.
                    responseMessage = ConstructPropertiesResponse(request);
                    responseCode = SimulationBehavior.GetPropertiesRequestResponse;
                    break;
                case EntityTypes.Thumbnail:
                    // The last segment is used as the thumbnail name, and the reply is a
                    // FileContent object rather than JSON text.
                    var thumbnailName = request.Url.Segments.Last();
                    var thumbnailFile = DMPEntities.Thumbnails.GetAsync(Token, thumbnailName).Result;
                    responseMessage = ConstructFileResponse(request, thumbnailFile);
                    responseCode = SimulationBehavior.GetThumbnailsRequestResponse;
                    break;

                default:
                    // Any EntityTypes value without a case gets 400 and an empty body, still after
                    // the connection delay.
                    responseCode = HttpStatusCode.BadRequest;
                    responseMessage = string.Empty;
                    break;
            }

            // wait some time before responding - to simulate connection delay
            if (SimulationBehavior.ConnectionDelay > 0)
            {
                System.Threading.Thread.Sleep(SimulationBehavior.ConnectionDelay);
            }

            return (responseCode, responseMessage);
        }

        public EntitiesHandler(
            IDMPEntities dmpEntities,
            EntityTypes type,
            Action<string> displayMessage)
            : base(displayMessage)
        {
            DMPEntities = dmpEntities;
            Type = type;
        }

        #region Response Messages
        /// <summary>
        /// Callers pass exactly one of entities or entity by name. When entities is null the single
        /// entity is serialized, and a null entity serializes as the JSON text null.
        /// </summary>
        private string ConstructResponse<T>(HttpListenerRequest request, IEnumerable<T> entities = null, T entity = null) where T : EntityBaseModel
        {
            ShowReturnedEntities(request, entities, entity);

            if (entities == null)
            {
                return JsonConvert.SerializeObject(entity);
            }

            return JsonConvert.SerializeObject(entities);
        }

        /// <summary>
        /// Logs client and endpoint only; no properties are read from the data source.
        /// </summary>
        private string ConstructPropertiesResponse(HttpListenerRequest request)
        {
            var responseMessage = new StringBuilder();
            responseMessage.AppendLine($"Client: {request.RemoteEndPoint}");
            responseMessage.AppendLine($"Requested Endpoint: {request.RawUrl}");
            DisplayMessage(responseMessage.ToString());
            return string.Empty;
        }

        /// <summary>
        /// With a thumbnail, the file name is thumbnail plus the extension for its format, and the
        /// log states its byte count. With null, the FileContent has no name, FileFormat.Unknown
        /// and null bytes, and thumbnail.Bytes is never touched.
        /// </summary>
        private object ConstructFileResponse(HttpListenerRequest request, ThumbnailModel thumbnail)
        {
            var endPoint = request.RawUrl;
            var requestFrom = request.RemoteEndPoint;
            var responseMessage = new StringBuilder();
            responseMessage.AppendLine($"Client: {requestFrom}");
            responseMessage.AppendLine($"Requested Endpoint: {endPoint}");

            string filename = null;
            if (thumbnail != null)
            {
                filename = $"thumbnail{thumbnail.FileFormat.ToFileExtension()}";
                responseMessage.AppendLine($"Returning file: {filename} with size {thumbnail.Bytes.Length}");
            }

            DisplayMessage(responseMessage.ToString());
            // This object, not a string, becomes responseMessage, so the message returned by
            // ProcessRequest is not always text.
            return new FileContent
            {
                FileName = filename,
                FileFormat = thumbnail?.FileFormat ?? FileFormat.Unknown,
                Bytes = thumbnail?.Bytes
            };
        }

        /// <summary>
        /// Logs client, endpoint and the names of what is returned. List names are written one line
        /// per group produced by Partition(10), and a single entity's name follows on its own line.
        /// </summary>
        private void ShowReturnedEntities<T>(HttpListenerRequest request, IEnumerable<T> entities = null, T entity = null) where T : EntityBaseModel
        {
            var endPoint = request.RawUrl;
            var requestFrom = request.RemoteEndPoint;
            var responseMessage = new StringBuilder();
            responseMessage.Append($"Client: {requestFrom}{Environment.NewLine}");
            responseMessage.Append($"Requested Endpoint: {endPoint}{Environment.NewLine}");
            responseMessage.Append($"Returned Entities:{Environment.NewLine}");

            if (entities != null)
            {
                foreach (var partition in entities.Partition(10))
                {
                    responseMessage.Append(partition.Select(x => x.Name).ToDelimitedString(delimiter: ", ") + Environment.NewLine);
                }
            }

            if (entity != null)
            {
                responseMessage.Append(entity.Name + Environment.NewLine);
            }

            DisplayMessage(responseMessage.ToString());
        }

        /// <summary>
        /// Reads the whole body as UTF-8 and deserializes it into T. MissingMemberHandling.Error
        /// makes any JSON property with no matching member on T throw a JsonSerializationException
        /// rather than being ignored. The using blocks dispose the request's input stream, so the
        /// body can be read only once.
        /// </summary>
        private static T GetDatasetContents<T>(HttpListenerRequest request) where T : DatasetModel
        {
            var jsonBody = string.Empty;
            using (var body = request.InputStream)
            {
                using (var reader = new System.IO.StreamReader(body, Encoding.UTF8))
                {
                    jsonBody = reader.ReadToEnd();
                }
            }
            return JsonConvert.DeserializeObject<T>(jsonBody, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
        }
        #endregion
    }

    /// <summary>
    /// Reply payload for thumbnail requests: a file name, its format and the raw bytes, with the
    /// name and bytes unset when no thumbnail was found.
    /// </summary>
    public class FileContent
    {
        public string FileName { get; set; }
        public FileFormat FileFormat { get; set; }
        public byte[] Bytes { get; set; }
    }
}
