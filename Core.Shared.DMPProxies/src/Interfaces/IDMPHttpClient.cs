/*
 * Declares HTTP verbs that each take a URL, an access token and an optional timeout, and return
 * typed results, strings or nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPHttpClient
    {
        Task<T> Get<T>(string url, string accessToken, TimeSpan timeout = default(TimeSpan));

        /// <summary>
        /// A POST that sends extra headers and no body object.
        /// </summary>
        Task<TOutput> Post<TOutput>(string url, string accessToken,
            IReadOnlyDictionary<string, string> headers, TimeSpan timeout = default(TimeSpan));

        /// <summary>
        /// Gives a string, unlike the next overload, which gives a typed TOutput.
        /// </summary>
        Task<string> Post<TInput>(TInput obj, string url, string accessToken, TimeSpan timeout = default(TimeSpan));
        Task<TOutput> Post<TOutput, TInput>(TInput obj, string url, string accessToken, TimeSpan timeout = default(TimeSpan));

        Task<string> Delete(string url, string accessToken, TimeSpan timeout = default(TimeSpan));

        Task Patch(object payload, string url, string accessToken, TimeSpan timeout = default(TimeSpan));
    }
}
