using System.IO;
using System.Net;

namespace Core.Shared.DMPProxies.Simulation
{
    /// <summary>
    /// Process-wide settings read by every simulated handler, so a change made by one test is seen
    /// by all handlers until Reset or another assignment.
    /// </summary>
    public static class SimulationBehavior
    {
        /// <summary>
        /// Artificial delay in responding to a simulated http request
        /// </summary>
        public static int ConnectionDelay { get; set; }

        /// <summary>
        /// Restores the response codes to their defaults; ConnectionDelay and
        /// AccessTokenExpiresInSeconds are not touched and keep whatever was last assigned.
        /// </summary>
        public static void Reset()
        {
            // These values must match the property initializers below, or Reset and a fresh start
            // would disagree.
            GetDatasetsRequestResponse = HttpStatusCode.Created;
            GetProjectsRequestResponse = HttpStatusCode.Created;
            GetExperimentsRequestResponse = HttpStatusCode.Created;
            GetWorkflowsRequestResponse = HttpStatusCode.Created;
            GetStepsRequestResponse = HttpStatusCode.Created;
            GetSamplesRequestResponse = HttpStatusCode.Created;
            GetPropertiesRequestResponse = HttpStatusCode.Created;
            GetGridsRequestResponse = HttpStatusCode.Created;
            GetThumbnailsRequestResponse = HttpStatusCode.Created;
            GetFilesRequestResponse = HttpStatusCode.Created;
            LoginAuthorizationResponse = HttpStatusCode.OK;
            GetRegisterFileRequestResponse = HttpStatusCode.Created;
        }
        #region EntitiesApi
        /// <summary>
        /// Response returned for GET requests to entities API
        /// </summary>
        public static HttpStatusCode GetDatasetsRequestResponse { get; set; } = HttpStatusCode.Created;
        /// <summary>
        /// Every entity query defaults to 201 Created, while login defaults to 200 OK.
        /// </summary>
        public static HttpStatusCode GetProjectsRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetExperimentsRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetWorkflowsRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetStepsRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetSamplesRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetPropertiesRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetGridsRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetThumbnailsRequestResponse { get; set; } = HttpStatusCode.Created;
        public static HttpStatusCode GetFilesRequestResponse { get; set; } = HttpStatusCode.Created;
        #endregion

        #region AuthorizationApi

        /// <summary>
        /// Response returned for POST requests to security API 
        /// </summary>
        public static HttpStatusCode LoginAuthorizationResponse { get; set; } = HttpStatusCode.OK;

        /// <summary>
        /// The artificial access token expiry. Token length in seconds. Defaults to 20 minutes.
        /// </summary>
        public static int AccessTokenExpiresInSeconds { get; set; } = 1200;
        #endregion

        #region Listener

        /// <summary>
        /// Host the simulated services listen on; this machine by default.
        /// </summary>
        public static string ListenerHost { get; set; } = "127.0.0.1";

        /// <summary>
        /// Ports of the import, entity, authorization and storage services.
        /// </summary>
        public static int ImportPort { get; set; } = 5010;
        public static int EntityPort { get; set; } = 5011;
        public static int AuthorizationPort { get; set; } = 5012;
        public static int StoragePort { get; set; } = 5013;

        /// <summary>
        /// Folder named as the location of every simulated file.
        /// </summary>
        public static string OffloadDataLocation { get; set; } = Path.Combine(Path.GetTempPath(), "OffloadData");
        #endregion

        #region FilesApi

        /// <summary>
        /// Response returned for POST requests to the file registration API
        /// </summary>
        public static HttpStatusCode GetRegisterFileRequestResponse { get; set; } = HttpStatusCode.Created;
        #endregion
    }
}
