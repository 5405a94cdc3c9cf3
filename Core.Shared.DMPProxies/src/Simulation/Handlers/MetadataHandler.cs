/*
 * Accepts every metadata request with 202 Accepted and an empty body after logging the client and
 * endpoint. Unlike the other handlers, its status is fixed rather than read from
 * SimulationBehavior, and it does not wait for ConnectionDelay.
 */
using System;
using System.Net;
using System.Text;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public class MetadataHandler : RequestHandler
    {
        public MetadataHandler(Action<string> displayMessage) : base(displayMessage)
        { }

        public override (HttpStatusCode responseCode, object responseMessage) ProcessRequest(HttpListenerRequest request)
        {
            var endPoint = request.RawUrl;
            var requestFrom = request.RemoteEndPoint;
            var response = new StringBuilder();
            response.Append($"Client: {requestFrom}{Environment.NewLine}");
            response.Append($"Requested Endpoint: {endPoint}{Environment.NewLine}");
            response.Append($"Response Code: {HttpStatusCode.Accepted}{Environment.NewLine}");
            DisplayMessage(response.ToString());
            return (HttpStatusCode.Accepted, string.Empty);
        }
    }
}
