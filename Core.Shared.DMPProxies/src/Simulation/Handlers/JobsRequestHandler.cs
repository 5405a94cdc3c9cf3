/*
 * Simulates a jobs API that registers and cancels offload jobs against a shared list of job ids. A
 * POST body is parsed into an entity id and type and answered with a new Created offload job,
 * whose id is added to RegisteredJobs. A DELETE removes the id named by the last path segment.
 * Because the list comes from the constructor, whoever created it sees these additions and
 * removals. Methods other than POST and DELETE throw NotImplementedException.
 */
using Core.Shared.DMPProxies.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public partial class JobsRequestHandler : RequestHandler
    {
        public JobsRequestHandler(Action<string> displayMessage, List<string> registeredJobs) : base(displayMessage)
        {
            RegisteredJobs = registeredJobs;
        }
        public List<string> RegisteredJobs { get; }

        public override (HttpStatusCode responseCode, object responseMessage) ProcessRequest(HttpListenerRequest request)
        {
            string responseMessage;
            HttpStatusCode responseCode;
            switch (request.HttpMethod)
            {
                case "POST":
                    (responseCode, responseMessage) = HandlePost(request);
                    break;
                case "DELETE":
                    (responseCode, responseMessage) = HandleDelete(request);
                    break;
                default:
                    throw new NotImplementedException("Received unknown HttpMethod: " + request.HttpMethod);
            }
            return (responseCode, responseMessage);
        }

        private (HttpStatusCode responseCode, string responseMessage) HandlePost(HttpListenerRequest request)
        {
            var requestMessage = ExtractContentsFromBody(request);
            (var responseCode, var entityId, var entityType) = ParseJsonMessage(requestMessage);
            var responseMessage = ConstructResponse(entityId, entityType);
            return (responseCode, responseMessage);
        }

        private (HttpStatusCode responseCode, string responseMessage) HandleDelete(HttpListenerRequest request)
        {
            var message = string.Empty;
            // For /jobs/abc the id is abc; query strings are not part of LocalPath.
            var id = request.Url.LocalPath.Split('/').Last();
            DisplayMessage("Message received on the Jobs DELETE API for job:" + Environment.NewLine + "\t" + id);
            HttpStatusCode responseType;
            // A known id is removed and answered with 204 and an empty body; an unknown id gets
            // 404 with a problem-details style JSON of placeholder values.
            if (RegisteredJobs.Contains(id))
            {
                RegisteredJobs.Remove(id);
                responseType = HttpStatusCode.NoContent;
                DisplayMessage($"Job with id {id} was stopped");
            }
            else
            {
                responseType = HttpStatusCode.NotFound;
                message = JsonConvert.SerializeObject(new
                {
                    type = "DummyType",
                    title = "DummyTitle",
                    status = 404,
                    detail = "DummyDetail",
                    instance = "DummyInstance"
                });
                DisplayMessage($"Job with Id {id} was not found in Job administration");
            }
            return (responseType, message);
        }

        /// <summary>
        /// All three dates are the current UTC time. The id is registered only after serialization
        /// succeeds, so a later DELETE with this id returns 204 once and 404 after.
        /// </summary>
        private string ConstructResponse(int entityId, EntityTypes entityType)
        {
            var job = new JobModelResponse
            {
                CreationDate = DateTime.UtcNow,
                UpdateDate = DateTime.UtcNow,
                EndDate = DateTime.UtcNow,
                EntityId = entityId,
                EntityType = entityType,
                Id = Guid.NewGuid().ToString(),
                Status = JobStatus.Created,
                Type = JobTypes.Offload
            };

            var message = JsonConvert.SerializeObject(job);
            RegisteredJobs.Add(job.Id);
            return message;
        }
    }
}
