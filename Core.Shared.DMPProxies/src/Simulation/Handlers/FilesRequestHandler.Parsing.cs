using System;
using System.Net;
using Newtonsoft.Json;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public partial class FilesRequestHandler
    {
        /// <summary>
        /// Reads a file registration sent as a JSON body; a body that is no valid payload is
        /// answered with 400 and an empty job id.
        /// </summary>
        private (HttpStatusCode responseCode, string jobId) ParseJsonMessage(string requestBody)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<IncomingFilesPayload>(requestBody);
                DisplayMessage("Message received on the Files API:" + Environment.NewLine + payload);
                return (SimulationBehavior.GetRegisterFileRequestResponse, payload.JobId);
            }
            catch (Exception e)
            {
                ReportError(e);
                return (HttpStatusCode.BadRequest, string.Empty);
            }
        }
    }
}
