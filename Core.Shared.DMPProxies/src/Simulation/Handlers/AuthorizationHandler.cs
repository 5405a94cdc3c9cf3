/*
 * Answers simulated login requests with a token JSON whose ids are new GUIDs on each call.
 * ProcessRequest reads the status code from SimulationBehavior and builds and logs the body
 * through ConstructResponse. It then waits ConnectionDelay milliseconds before handing both back.
 * The body is produced whatever status code is configured, so a simulated failure code still
 * carries token fields.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public class AuthorizationHandler : RequestHandler
    {
        /// <summary>
        /// Sent back as access_token; EntitiesHandler passes the same text to its data sources.
        /// </summary>
        private const string Token = "Token";

        public override (HttpStatusCode responseCode, object responseMessage) ProcessRequest(HttpListenerRequest request)
        {
            var responseCode = SimulationBehavior.LoginAuthorizationResponse;
            var responseMessage = ConstructResponse(request, responseCode);

            // wait some time before responding - to simulate connection delay
            if (SimulationBehavior.ConnectionDelay > 0)
            {
                // Thread.Sleep takes milliseconds, so a delay of 500 holds this request's thread
                // for half a second after the body is built.
                System.Threading.Thread.Sleep(SimulationBehavior.ConnectionDelay);
            }

            return (responseCode, responseMessage);
        }

        public AuthorizationHandler(Action<string> displayMessage) : base(displayMessage)
        {
        }

        #region Private Methods

        private string ConstructResponse(HttpListenerRequest request, HttpStatusCode responseCode)
        {
            ShowAuthorizationRequest(request, responseCode);

            // With the default AccessTokenExpiresInSeconds of 1200, expires_in and expires both
            // serialize as 1200; id_token and refresh_token differ on every call.
            var result = new
            {
                id_token = Guid.NewGuid().ToString(),
                expires_in = SimulationBehavior.AccessTokenExpiresInSeconds,
                expires = SimulationBehavior.AccessTokenExpiresInSeconds,
                refresh_token = Guid.NewGuid().ToString(),
                token_type = "bearer",
                access_token = Token,
                profile_id = 0,
                state = "state",
                scope = "openid email athena-audience profile"
            };

            return JsonConvert.SerializeObject(result);
        }

        private void ShowAuthorizationRequest(HttpListenerRequest request, HttpStatusCode responseCode)
        {
            var endPoint = request.RawUrl;
            var requestFrom = request.RemoteEndPoint;
            var response = new StringBuilder();
            response.Append($"Client: {requestFrom}{Environment.NewLine}");
            response.Append($"Requested Endpoint: {endPoint}{Environment.NewLine}");
            response.Append($"Response Code: {responseCode}{Environment.NewLine}");
            DisplayMessage(response.ToString());
        }
        #endregion
    }
}
