using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="HttpClient" /> class.
    /// </summary>
    public static class HttpClientExtensions
    {
        /// <summary>
        /// Sends a GET request to the specified Uri as an asynchronous operation.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="requestUri">The request URI the request is sent to.</param>
        /// <param name="timeout">The expected timeout for the request.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public static async Task<HttpResponseMessage> GetAsync(this HttpClient client, string requestUri, TimeSpan timeout)
        {
            // The request is disposed once the response arrives. The response is not disposed
            // here, so the caller owns it.
            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
                // A zero (default) timeout stores nothing on the request. The value is only
                // attached as a request property, and HttpClient.SendAsync itself does not read
                // it.
                if (timeout != default(TimeSpan))
                {
                    request.SetTimeout(timeout);
                }

                // Without ConfigureAwait(false), the continuation resumes on the captured context.
                return await client.SendAsync(request);
            }
        }

        /// <summary>
        /// Sends a POST request to the specified Uri as an asynchronous operation.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="requestUri">The request URI the request is sent to.</param>
        /// <param name="content">The content to send to the server.</param>
        /// <param name="timeout">The expected timeout for the request.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public static async Task<HttpResponseMessage> PostAsync(this HttpClient client, string requestUri, HttpContent content, TimeSpan timeout)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, requestUri))
            {
                // The request takes the content, and disposing the request also disposes the
                // content. The caller's content cannot be sent again afterwards.
                request.Content = content;
                if (timeout != default(TimeSpan))
                {
                    request.SetTimeout(timeout);
                }

                return await client.SendAsync(request);
            }
        }

        /// <summary>
        /// Sends a PUT request to the specified Uri as an asynchronous operation.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="requestUri">The request URI the request is sent to.</param>
        /// <param name="content">The content to send to the server.</param>
        /// <param name="timeout">The expected timeout for the request.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public static async Task<HttpResponseMessage> PutAsync(this HttpClient client, string requestUri, HttpContent content, TimeSpan timeout)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Put, requestUri))
            {
                // Same as POST: the content is disposed with the request.
                request.Content = content;
                if (timeout != default(TimeSpan))
                {
                    request.SetTimeout(timeout);
                }

                return await client.SendAsync(request);
            }
        }

        /// <summary>
        /// Sends a PATCH request with a cancellation token as an asynchronous operation.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="requestUri">The request URI.</param>
        /// <param name="content">The content to send to the server.</param>
        /// <param name="timeout">The expected timeout for the request.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public static async Task<HttpResponseMessage> PatchAsync(this HttpClient client, string requestUri, HttpContent content, TimeSpan timeout)
        {
            // ReSharper disable once InconsistentNaming
            var PATCH = new HttpMethod("PATCH");
            // Built by hand because .NET Standard 2.0 has no HttpMethod.Patch.
            using (var request = new HttpRequestMessage(PATCH, requestUri))
            {
                // The content is disposed with the request, as for POST and PUT.
                request.Content = content;
                if (timeout != default(TimeSpan))
                {
                    request.SetTimeout(timeout);
                }

                return await client.SendAsync(request);
            }
        }

        /// <summary>
        /// Sends a DELETE request to the specified Uri as an asynchronous operation.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="requestUri">The request URI the request is sent to.</param>
        /// <param name="timeout">The expected timeout for the request.</param>
        /// <returns>The task object representing the asynchronous operation.</returns>
        public static async Task<HttpResponseMessage> DeleteAsync(this HttpClient client, string requestUri, TimeSpan timeout)
        {
            // No body is sent. Only the optional timeout property is attached.
            using (var request = new HttpRequestMessage(HttpMethod.Delete, requestUri))
            {
                if (timeout != default(TimeSpan))
                {
                    request.SetTimeout(timeout);
                }

                return await client.SendAsync(request);
            }
        }
    }
}
