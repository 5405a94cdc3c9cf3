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

        #region FilesApi

        /// <summary>
        /// Response returned for POST requests to the file registration API
        /// </summary>
        public static HttpStatusCode GetRegisterFileRequestResponse { get; set; } = HttpStatusCode.Created;
        #endregion
    }
}
