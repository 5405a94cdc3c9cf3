/*
 * Declares a synchronous JSON REST client in which each call names the status code that counts as
 * success.
 */
using System;
using System.Net;

namespace Core.Shared.Utilities.Interfaces.Services
{
    /// <summary>
    /// A JSON REST client: success bodies come wrapped as { "Data": ... }, error bodies as
    /// { "ErrorMessage": ... }.
    /// </summary>
    public interface IHttpClientService
    {
        /// <summary>
        /// Defaults: Get, Put and Patch expect 200, Post expects 201 and Delete expects 204; the
        /// timeout defaults to a zero TimeSpan.
        /// </summary>
        T Get<T>(string url, HttpStatusCode expectedStatusCode = HttpStatusCode.OK, TimeSpan timeout = new TimeSpan())
            where T : class;

        T Post<T>(string url, T value, HttpStatusCode expectedStatusCode = HttpStatusCode.Created, TimeSpan timeout = new TimeSpan())
            where T : class;

        void Put<T>(string url, T value, HttpStatusCode expectedStatusCode = HttpStatusCode.OK, TimeSpan timeout = new TimeSpan())
            where T : class;

        T Patch<T>(string url, T value, HttpStatusCode expectedStatusCode = HttpStatusCode.OK, TimeSpan timeout = new TimeSpan())
            where T : class;

        void Delete(string url, HttpStatusCode expectedStatusCode = HttpStatusCode.NoContent, TimeSpan timeout = new TimeSpan());
    }
}
