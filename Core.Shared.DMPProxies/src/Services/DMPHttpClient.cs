/*
 * HTTP transport for the remote service. Its public Get, Post, Patch and Delete methods all go
 * through one ExecuteHttpRequest method. That method builds a request with a bearer token and
 * optional headers, applies an optional per-request timeout and sends it. SendAsync maps status
 * codes to exceptions or an empty string, and the typed variants deserialize the body with one
 * shared set of JSON settings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.Shared.DMPProxies.Exceptions;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Interfaces.Logging;
using Core.Shared.Utilities.Logging;
using Core.Shared.Utilities.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using HttpRequestExtensions = Core.Shared.Utilities.Extensions.HttpRequestExtensions;

namespace Core.Shared.DMPProxies.Services
{
    public class DMPHttpClient : DisposableObjectBase, Interfaces.IDMPHttpClient
    {
        /// <summary>
        /// These two constants form the header value "Bearer &lt;token&gt;".
        /// </summary>
        private const string AuthorizationKey = "Authorization";

        private const string BearerKey = "Bearer";

        private ILogMessage Log { get; }

        private HttpClient HttpClient { get; }

        /// <summary>
        /// Used both to serialize payloads and to deserialize responses: camelCase names, UTC dates
        /// and enums written as strings.
        /// </summary>
        private JsonSerializerSettings SerializerSettings { get; } = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = new JsonConverter[]
            {
                new StringEnumConverter()
            }
        };

        /// <summary>
        /// With no logger given, a NoLogMessage is used, so Log is never null.
        /// </summary>
        public DMPHttpClient(ILogMessage log = null)
        {
            Log = log ?? new NoLogMessage();

            // The handler chain sends through a TimeoutHandler wrapping a handler limited to TLS
            // 1.2; both the handler and the client go on DisposeStack.
            var customMessageHandler = DisposeStack.Push<TimeoutHandler>(new TimeoutHandler
            {
                InnerHandler = new HttpClientHandler
                {
                    SslProtocols = SslProtocols.Tls12
                }
            });

            // The client-wide timeout is infinite, so only a timeout set on a request through
            // SetTimeout limits a call.
            HttpClient = DisposeStack.Push(new HttpClient(customMessageHandler)
                                            {
                                                Timeout = Timeout.InfiniteTimeSpan
                                            });
        }

        /// <summary>
        /// The given client is not pushed onto DisposeStack, so this object does not register it
        /// for disposal.
        /// </summary>
        public DMPHttpClient(HttpClient httpClient, ILogMessage log = null)
        {
            HttpClient = httpClient;
            Log = log ?? new NoLogMessage();
        }

        /// <summary>
        /// The body is deserialized into T; a 404 passes an empty string to the deserializer.
        /// </summary>
        public async Task<T> Get<T>(string url, string accessToken, TimeSpan timeout = default) =>
            await ExecuteHttpRequest<T>(HttpMethod.Get,
                                        url,
                                        accessToken,
                                        timeout: timeout);

        /// <summary>
        /// Sends a POST with no body, only the given headers, and deserializes the reply.
        /// </summary>
        public async Task<TOutput> Post<TOutput>(string url, string accessToken, IReadOnlyDictionary<string, string> headers, TimeSpan timeout = default) =>
            await Post<TOutput>(url, accessToken, null, headers, timeout);

        /// <summary>
        /// Serializes obj to JSON and returns the raw response text without deserializing it.
        /// </summary>
        public async Task<string> Post<TInput>(TInput obj, string url, string accessToken, TimeSpan timeout = default) =>
            await Post(url, accessToken, SerializeToJson(obj), null, timeout);

        /// <summary>
        /// Serializes obj as the body and deserializes the reply into TOutput.
        /// </summary>
        public async Task<TOutput> Post<TOutput, TInput>(TInput obj, string url, string accessToken, TimeSpan timeout = default) =>
            await Post<TOutput>(url, accessToken, SerializeToJson(obj), null, timeout);

        /// <summary>
        /// HttpMethod has no PATCH constant here, so one is built from its name; the response text
        /// is discarded.
        /// </summary>
        public async Task Patch(object payload, string url, string accessToken, TimeSpan timeout = default) =>
            await ExecuteHttpRequest(new HttpMethod("PATCH"),
                                     url,
                                     accessToken,
                                     payload: SerializeToJson(payload),
                                     timeout: timeout);

        /// <summary>
        /// Returns the raw response body, or an empty string on 404 or after disposal.
        /// </summary>
        public async Task<string> Delete(string url, string accessToken, TimeSpan timeout = default) =>
            await ExecuteHttpRequest(HttpMethod.Delete,
                                     url,
                                     accessToken,
                                     timeout: timeout);

        /// <summary>
        /// Checks the status before the body is read. 400 and 401 raise the service's own
        /// exceptions, and 404 yields an empty string. Any other failure raises
        /// HttpRequestException with the numeric code and reason, for example "HTTP communication
        /// failed: 500, Internal Server Error".
        /// </summary>
        private async Task<string> SendAsync(HttpRequestMessage request)
        {
            // With ResponseHeadersRead the call returns once headers arrive, so the body is read
            // only for successful responses.
            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            switch (response.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    throw new DMPBadRequestException();
                case HttpStatusCode.Unauthorized:
                    throw new DMPAuthorizationException();
                case HttpStatusCode.NotFound:
                    return string.Empty;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(string.Format("HTTP communication failed: {0}, {1}", (int) response.StatusCode, response.ReasonPhrase));
            }

            // Only successful responses are logged; every failure path returns or throws before
            // this line.
            Log.Information(string.Format("HTTP Response received from DMP: {0}: {1}", (int) response.StatusCode, response.ReasonPhrase));
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The untyped POST core shared by the body-only overload; it returns the response text.
        /// </summary>
        private async Task<string> Post(string url, string accessToken, HttpContent payload, IReadOnlyDictionary<string, string> headers, TimeSpan timeout) =>
            await ExecuteHttpRequest(HttpMethod.Post,
                                     url,
                                     accessToken,
                                     headers: headers,
                                     payload: payload,
                                     timeout: timeout);

        /// <summary>
        /// The typed POST core; headers and payload may each be null.
        /// </summary>
        private async Task<TOutput> Post<TOutput>(string url, string accessToken, HttpContent payload, IReadOnlyDictionary<string, string> headers, TimeSpan timeout) =>
            await ExecuteHttpRequest<TOutput>(HttpMethod.Post,
                                              url,
                                              accessToken,
                                              headers: headers,
                                              payload: payload,
                                              timeout: timeout);

        /// <summary>
        /// Wraps the JSON in UTF-8 string content with the JSON content type.
        /// </summary>
        private HttpContent SerializeToJson<T>(T obj) =>
            new StringContent(JsonConvert.SerializeObject(obj, SerializerSettings),
                              Encoding.UTF8,
                              FileFormat.Json.ToContentType());

        /// <summary>
        /// Adds the bearer Authorization header first, then any extra headers.
        /// </summary>
        private static HttpRequestMessage CreateHttpRequest(HttpMethod httpMethod, string url, string accessToken, IReadOnlyDictionary<string, string> headers)
        {
            var httpRequestMessage = new HttpRequestMessage(httpMethod, url);
            httpRequestMessage.Headers.Add(AuthorizationKey, $"{BearerKey} {accessToken}");

            if (headers != null)
            {
                foreach (var kvp in headers)
                {
                    // Headers.Add throws if a key is repeated or is a content header such as
                    // Content-Type, which belongs on the content.
                    httpRequestMessage.Headers.Add(kvp.Key, kvp.Value);
                }
            }

            return httpRequestMessage;
        }

        private async Task<string> ExecuteHttpRequest(HttpMethod httpMethod,
                                                      string url,
                                                      string accessToken,
                                                      IReadOnlyDictionary<string, string> headers = null,
                                                      HttpContent payload = null,
                                                      TimeSpan timeout = default)
        {
            // After disposal, no request is sent and every call yields an empty string.
            if (IsDisposed)
            {
                return string.Empty;
            }

            // Disposing the request at the end of the method also disposes the payload assigned to
            // it.
            using var request = CreateHttpRequest(httpMethod, url, accessToken, headers);
            request.Content = payload;

            // A default (zero) timeout leaves the request without its own limit.
            if (timeout != default)
            {
                request.SetTimeout(timeout);
            }

            return await SendAsync(request);
        }

        private async Task<TOutput> ExecuteHttpRequest<TOutput>(HttpMethod httpMethod,
                                                                string url,
                                                                string accessToken,
                                                                IReadOnlyDictionary<string, string> headers = null,
                                                                HttpContent payload = null,
                                                                TimeSpan timeout = default)
        {
            var response = await ExecuteHttpRequest(httpMethod,
                                                    url,
                                                    accessToken,
                                                    headers,
                                                    payload,
                                                    timeout);

            // Uses the same settings as serialization, so camelCase names and string enums
            // round-trip.
            return JsonConvert.DeserializeObject<TOutput>(response, SerializerSettings);
        }
    }
}
