/*
 * Base for proxies that call REST endpoints through an IHttpClientService, giving them argument
 * checks and uniform exception translation. Subclasses wrap each call in HttpClientExecutor, which
 * keeps NotSupportedException separate from every other failure.
 */
using System;
using Core.Shared.Utilities.Interfaces.Services;

namespace Core.Shared.Utilities.Services
{
    public class ProxyBase
    {
        #region Protected Properties
        protected IHttpClientService HttpClientService { get; }
        #endregion

        protected ProxyBase(IHttpClientService httpClientService)
        {
            HttpClientService = httpClientService ?? throw new ArgumentNullException(nameof(httpClientService));
            HttpClientService = httpClientService;
        }

        protected static void ValidateArg(string value, string parameterName)
        {
            // Only null or empty values are rejected; a whitespace-only value passes here, though
            // HttpClientService rejects one as a URL.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException(parameterName);
        }

        protected static T HttpClientExecutor<T>(Func<T> httpClientRequest)
        {
            try
            {
                return httpClientRequest();
            }
            catch (NotSupportedException ex)
            {
                // Example: an empty 404 from HttpClientService arrives as NotSupportedException
                // and leaves as a new one prefixed "REST http request is not supported.". Only the
                // message is carried over, not the inner exception.
                throw new NotSupportedException($"REST http request is not supported. {ex.Message}");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"REST http client failed. {ex.Message}");
            }
        }

        protected static void HttpClientExecutor(Action httpClientRequest)
        {
            try
            {
                httpClientRequest();
            }
            catch (NotSupportedException ex)
            {
                throw new NotSupportedException($"REST http request is not supported. {ex.Message}");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"REST http client failed. {ex.Message}");
            }
        }

    }
}
