/*
 * Simulates the file registration API. ProcessRequest reads a bodyless request from its headers
 * and any other from its JSON body; each path yields a status code and a job id. It answers with a
 * JSON record that echoes that job id beside freshly generated values. Header parsing logs every
 * header through DisplayMessage and takes its success code from SimulationBehavior.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;
using Core.Shared.DMPProxies.Models;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public partial class FilesRequestHandler: RequestHandler
    {        
        public FilesRequestHandler(Action<string> displayMessage): base(displayMessage)
        { }
        public override (HttpStatusCode responseCode, object responseMessage) ProcessRequest(HttpListenerRequest request)
        {
            HttpStatusCode responseCode;
            string responseMessage;
            if (!request.HasEntityBody)
            {
                // A request with neither body nor headers throws instead of producing a reply.
                if(request.Headers.Count == 0)
                    throw new InvalidOperationException("Incoming request neither had headers or a body,");
                var (headersResponseCode, jobId) = ParseHeaders(request.Headers);
                responseCode = headersResponseCode;
                responseMessage = ConstructResponse(jobId);
            }
            else
            {
                var responseBody = ExtractContentsFromBody(request);
                // ParseJsonMessage is the body-path counterpart of ParseHeaders and returns a
                // status code and job id pair.
                var (bodyResponseCode, jobId) = ParseJsonMessage(responseBody);
                responseCode = bodyResponseCode;
                responseMessage = ConstructResponse(jobId);
            }

            return (responseCode, responseMessage);
        }

        private string ConstructResponse(string jobId)
        {
            // Only jobId echoes the request; timestamp, status, errorId and correlationId are
            // random or current values on every call.
            // id, entityId, storageId and creationDate are the StoredDMPFile the client reads back.
            return JsonConvert.SerializeObject(new
            {
                id = Guid.NewGuid().ToString(),
                entityId = new Random().Next(100),
                storageId = Guid.NewGuid().ToString(),
                creationDate = DateTime.UtcNow,
                timestamp = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture),
                status = new Random().Next(100),
                errorId = Guid.NewGuid().ToString(),
                jobId,
                correlationId = Guid.NewGuid().ToString(),
            });
        }
        /// <summary>
        /// Header names are matched case-insensitively, so JobId, JOBID and jobid all set the job
        /// id; if none matches, the job id stays empty. Any exception is reported and turns into
        /// 400 with an empty job id, though ProcessRequest still builds a full reply body.
        /// </summary>
        private (HttpStatusCode responseCode, string jobId) ParseHeaders(NameValueCollection requestHeaders)
        {
            var message = "Message received on the Files API:" + Environment.NewLine;
            var jobId = string.Empty;
            try
            {
                foreach (var key in requestHeaders.AllKeys)
                {
                    if (key.ToLowerInvariant() == "jobid")
                    {
                        jobId = requestHeaders[key];
                    }
                    message += "\t" + key + ": " + requestHeaders[key] + Environment.NewLine;
                }
                DisplayMessage(message);
                // The success code defaults to 201 Created through GetRegisterFileRequestResponse.
                return (SimulationBehavior.GetRegisterFileRequestResponse, jobId);
            }
            catch (Exception e)
            {
                ReportError(e);
                return (HttpStatusCode.BadRequest, string.Empty);
            }
        }
    }
}
