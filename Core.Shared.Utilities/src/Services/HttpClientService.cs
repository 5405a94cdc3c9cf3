/*
 * Sends JSON requests through an injected HttpClient and turns the replies into typed results or
 * exceptions, blocking the calling thread until each request completes. Each public verb first
 * validates its arguments and builds any body with CreateContent. It then runs the request through
 * RequestExecutor and compares the reply's status code with the one the caller expects. On a
 * match, Get, Post and Patch unwrap the Data of a DefaultResponse<T> envelope, while Put and
 * Delete return nothing. On a mismatch, the body is parsed as an ErrorResponse and its message
 * goes into an InvalidOperationException.
 */
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Interfaces.Services;
using Core.Shared.Utilities.Middleware;
using Core.Shared.Utilities.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Services
{
    /// <summary>
    /// IHTTPClientService interface implementation based on client.Send (asynchronous)
    /// </summary>
    public sealed class HttpClientService : IHttpClientService
    {
        private readonly HttpClient _httpClient;

        public HttpClientService(HttpClient httpClient)
        {
            // A null client fails here at construction rather than on the first request.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Blocks on the asynchronous call with GetAwaiter().GetResult(), so the caller's thread
        /// waits for the response. Any failure, timeouts included, surfaces as an
        /// InvalidOperationException whose message starts with "httpClient failed." and which keeps
        /// the original as its inner exception.
        /// </summary>
        private static HttpResponseMessage RequestExecutor(Func<Task<HttpResponseMessage>> asyncFunc)
        {
            try
            {
                TaskAwaiter<HttpResponseMessage> awaiter = asyncFunc().GetAwaiter();
                return awaiter.GetResult();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"httpClient failed. {ex.Message}", ex);
            }
        }

        private static void ValidateArguments(string url)
        {
            // Whitespace-only URLs are rejected too, and all rejections use ArgumentNullException
            // rather than ArgumentException.
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentNullException(nameof(url));
        }

        private static void ValidateArguments<T>(string url, T value)
            where T : class
        {
            ValidateArguments(url);
            if (value == null)
                throw new ArgumentNullException(nameof(value));
        }

        private static HttpContent CreateContent<T>(T obj)
            where T : class
        {
            // Writes indented JSON with enum values as their member names instead of their
            // numbers.
            string serializedObj = JsonConvert.SerializeObject(obj, Formatting.Indented, new StringEnumConverter());
            return new StringContent(serializedObj, Encoding.UTF8, FileFormat.Json.ToContentType());
        }
        private static T DeserializeJsonResponse<T>(HttpResponseMessage result) where T : class
        {
            try
            {
                // The whole body is read as a string first, so the empty-404 case can be detected
                // before any JSON parsing.
                string response = GetPlainResponse(result);

                // An empty body with 404 is reported as NotSupportedException naming the request
                // URI; a 404 that carries a body falls through to normal parsing.
                if (string.IsNullOrEmpty(response) && result.StatusCode == HttpStatusCode.NotFound)
                    throw new NotSupportedException(Messages.NotSupported.FormatInvariant(result.RequestMessage.RequestUri));

                // Error makes any JSON property that T doesn't declare fail deserialization, so
                // the envelope types must match the server's reply exactly.
                var jsonSerializerSettings = new JsonSerializerSettings()
                {
                    MissingMemberHandling = MissingMemberHandling.Error
                };
                T data = JsonConvert.DeserializeObject<T>(response, jsonSerializerSettings);
                // An empty body or the JSON literal null deserializes to null; throwing here sends
                // that case into the InvalidResponse path below.
                return data ?? throw new NullReferenceException();
            }
            catch (NotSupportedException)
            {
                // Rethrown untouched so callers can tell an unsupported endpoint apart from a
                // malformed reply.
                throw;
            }
            catch (Exception)
            {
                // Parse errors, member mismatches and null results all become one
                // InvalidOperationException naming only the target type; the parser's message and
                // inner exception are dropped.
                throw new InvalidOperationException(Messages.InvalidResponse.FormatInvariant(typeof(T).Name));
            }
        }

        private static string GetPlainResponse(HttpResponseMessage result)
        {
            return result.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        public T Get<T>(string url, HttpStatusCode expectedStatusCode = HttpStatusCode.OK, TimeSpan timeout = new TimeSpan())
            where T : class
        {
            ValidateArguments(url);

            // Example: with expectedStatusCode OK, a 500 reply whose body parses as ErrorResponse
            // throws InvalidOperationException built from OK, InternalServerError, the reason
            // phrase and the server's ErrorMessage. If that body doesn't parse, the
            // InvalidResponse exception from DeserializeJsonResponse is thrown instead.
            using (HttpResponseMessage result = RequestExecutor(() => _httpClient.GetAsync(url, timeout)))
            {
                if (result.StatusCode == expectedStatusCode)
                    return DeserializeJsonResponse<DefaultResponse<T>>(result).Data;

                ErrorResponse error = DeserializeJsonResponse<ErrorResponse>(result);
                throw new InvalidOperationException(Messages.HttpError.FormatInvariant(expectedStatusCode, result.StatusCode, result.ReasonPhrase, error.ErrorMessage));
            }
        }

        public T Post<T>(string url, T value, HttpStatusCode expectedStatusCode = HttpStatusCode.Created, TimeSpan timeout = new TimeSpan())
            where T : class
        {
            ValidateArguments(url, value);
            // Content is built before the request runs, so serialization errors surface directly
            // and are not wrapped by RequestExecutor.
            HttpContent content = CreateContent(value);
            using (HttpResponseMessage result = RequestExecutor(() =>  _httpClient.PostAsync(url, content, timeout)))
            {
                if (result.StatusCode == expectedStatusCode)
                    return DeserializeJsonResponse<DefaultResponse<T>>(result).Data;

                ErrorResponse error = DeserializeJsonResponse<ErrorResponse>(result);
                throw new InvalidOperationException(Messages.HttpError.FormatInvariant(expectedStatusCode, result.StatusCode, result.ReasonPhrase, error.ErrorMessage));
            }
        }

        public void Put<T>(string url, T value, HttpStatusCode expectedStatusCode = HttpStatusCode.OK, TimeSpan timeout = new TimeSpan())
            where T : class
        {
            ValidateArguments(url, value);
            HttpContent content = CreateContent(value);
            using (HttpResponseMessage result = RequestExecutor(() =>  _httpClient.PutAsync(url, content, timeout)))
            {
                // Put ignores any body on success, so no envelope has to match T.
                if (result.StatusCode == expectedStatusCode)
                    return;

                ErrorResponse error = DeserializeJsonResponse<ErrorResponse>(result);
                throw new InvalidOperationException(Messages.HttpError.FormatInvariant(expectedStatusCode, result.StatusCode, result.ReasonPhrase, error.ErrorMessage));
            }
        }

        public T Patch<T>(string url, T value, HttpStatusCode expectedStatusCode = HttpStatusCode.OK, TimeSpan timeout = new TimeSpan())
            where T : class
        {
            ValidateArguments(url, value);
            HttpContent content = CreateContent(value);
            using (HttpResponseMessage result = RequestExecutor(() => _httpClient.PatchAsync(url, content, timeout)))
            {
                if (result.StatusCode == expectedStatusCode)
                    return DeserializeJsonResponse<DefaultResponse<T>>(result).Data;

                ErrorResponse error = DeserializeJsonResponse<ErrorResponse>(result);
                throw new InvalidOperationException(Messages.HttpError.FormatInvariant(expectedStatusCode, result.StatusCode, result.ReasonPhrase, error.ErrorMessage));
            }
        }

        /// <summary>
        /// Defaults to NoContent, so a DELETE answered with 200 OK counts as a failure unless the
        /// caller passes OK.
        /// </summary>
        public void Delete(string url, HttpStatusCode expectedStatusCode = HttpStatusCode.NoContent, TimeSpan timeout = new TimeSpan())
        {
            ValidateArguments(url);

            using (HttpResponseMessage result = RequestExecutor(() => _httpClient.DeleteAsync(url, timeout)))
            {
                if (result.StatusCode == expectedStatusCode)
                    return;

                ErrorResponse error = DeserializeJsonResponse<ErrorResponse>(result);
                throw new InvalidOperationException(Messages.HttpError.FormatInvariant(expectedStatusCode, result.StatusCode, result.ReasonPhrase, error.ErrorMessage));
            }
        }

    }
}
