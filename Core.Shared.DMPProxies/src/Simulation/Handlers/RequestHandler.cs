/*
 * Base for the simulation handlers: each subclass turns an HttpListenerRequest into a status code
 * and reply object, and logs through the DisplayMessage callback given at construction.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using Core.Shared.DMPProxies.Models;

namespace Core.Shared.DMPProxies.Simulation.Handlers
{
    public abstract class RequestHandler
    {
        protected RequestHandler(Action<string> displayMessage)
        {
            DisplayMessage = displayMessage;
        }

        protected Action<string> DisplayMessage { get; }

        public abstract (HttpStatusCode responseCode, object responseMessage) ProcessRequest(HttpListenerRequest request);

        /// <summary>
        /// Disposing the input stream means a request body can be read only once per request.
        /// </summary>
        protected string ExtractContentsFromBody(HttpListenerRequest request)
        {
            using (var body = request.InputStream)
            {
                using (var reader = new StreamReader(body, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        protected void ReportError(Exception e)
        {
            DisplayMessage("ERROR: " + e.Message);
        }
    }
}
