using System;
using System.Net.Http;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Provides extension methods for the <see cref="HttpRequestMessage" /> class.
    /// </summary>
    /// <seealso href="http://stackoverflow.com/questions/10547895/how-can-i-tell-when-httpclient-has-timed-out" />
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Store the timeout with the request.
        /// </summary>
        private static string TimeoutPropertyKey { get; } = "RequestTimeout";

        /// <summary>
        /// Sets the timeout for the specific request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="timeout">The expected timeout.</param>
        /// <exception cref="System.ArgumentNullException">request</exception>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan timeout)
        {
            // Explicit check so a null request fails here with the parameter name.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Overwrites any earlier value. SetTimeout and GetTimeout must share this key.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        /// <summary>
        /// Gets the timeout from the specific request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>
        /// The timeout (if any) stored in the request
        /// </returns>
        /// <exception cref="System.ArgumentNullException">request</exception>
        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A missing key or a value that is not a TimeSpan gives null, so "not set" stays
            // distinct from a zero timeout.
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out var value))
            {
                if (value is TimeSpan timeout)
                {
                    return timeout;
                }
            }

            return null;
        }
    }
}
