/*
 * Turns a JSON job request into the status code, entity id and entity type that the jobs handler
 * answers with.
 */
using System;
using System.Net;
using Core.Shared.DMPProxies.Models;
using Newtonsoft.Json;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public partial class JobsRequestHandler
    {
        /// <summary>
        /// Reads a job request; a body that is no valid JobModel is answered with 400.
        /// </summary>
        private (HttpStatusCode responseCode, int entityId, EntityTypes entityType) ParseJsonMessage(string requestBody)
        {
            try
            {
                var job = JsonConvert.DeserializeObject<JobModel>(requestBody);
                DisplayMessage("Message received on the Jobs POST API:" + Environment.NewLine + job);
                // A readable job is answered with Created and its own entity id and type.
                return (HttpStatusCode.Created, job.EntityId, job.EntityType);
            }
            catch (Exception e)
            {
                // Any exception, including the one a null or "null" body causes, is answered with
                // 400, id 0 and Unknown.
                ReportError(e);
                return (HttpStatusCode.BadRequest, 0, EntityTypes.Unknown);
            }
        }
    }
}
