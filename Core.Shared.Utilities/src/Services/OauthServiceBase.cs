/*
 * A base for OAuth clients that sends form-encoded token requests through a given HttpClient and
 * turns each response into a Result holding a TokenManager. Subclasses build the form with
 * CreateLoginParameters or CreateRefreshParameters and pass it to PostAsync with a URL and
 * headers. PostAsync does not throw: refusals, unreachable servers and unreadable bodies all come
 * back as failed results, and only server errors and unreachable servers set the retry flag.
 */
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Services
{
    /// <summary>
    /// Posts OAuth token requests (form-encoded) and reads the token response
    /// (access_token, expires_in, refresh_token, refresh_expires_in, scope, session_state).
    /// </summary>
    public abstract class OauthServiceBase
    {
        /// <summary>
        /// Given by the caller; this class neither creates nor disposes it.
        /// </summary>
        protected HttpClient HttpClient { get; }
        protected AuthConfig Config { get; }

        /// <summary>
        /// Static, so shared by all instances; it asks the server for a JSON token response.
        /// </summary>
        protected static IDictionary<string, string> OAuthRequestHeaders { get; } = new Dictionary<string, string>
        {
            ["Accept"] = "application/json"
        };

        protected OauthServiceBase(HttpClient httpClient, AuthConfig config)
        {
            HttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Fields of the OAuth password grant; the values are sent as given, and
        /// FormUrlEncodedContent encodes them.
        /// </summary>
        protected static IDictionary<string, string> CreateLoginParameters(string clientId, string username, string password)
        {
            return new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = clientId,
                ["username"] = username,
                ["password"] = password
            };
        }

        /// <summary>
        /// Fields of the OAuth refresh-token grant, which trades a refresh token for new tokens.
        /// </summary>
        protected static IDictionary<string, string> CreateRefreshParameters(string clientId, string refreshToken)
        {
            return new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = clientId,
                ["refresh_token"] = refreshToken
            };
        }

        /// <summary>
        /// A refused request gives a failed result; one that did not reach the server, or a server
        /// error (5xx), gives a failed result that can be retried.
        /// </summary>
        protected async Task<Result<ITokenManager>> PostAsync(string url, IDictionary<string, string> formData, IDictionary<string, string> headers)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(formData) })
                {
                    foreach (var header in headers)
                    {
                        // TryAddWithoutValidation skips format checks and returns false instead of
                        // throwing for a header that may not go on a request, so such a header is
                        // dropped.
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }

                    using (var response = await HttpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that a refusal can carry the
                        // server's message.
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode)
                        {
                            // Example: 503 gives a retryable failure, while 401 or 400 gives a
                            // final one.
                            return Result.Fail<ITokenManager>($"Authorization failed: {(int)response.StatusCode} {response.ReasonPhrase}. {body}",
                                response.StatusCode >= HttpStatusCode.InternalServerError);
                        }

                        // A body that is not a JSON object throws here and becomes a failure
                        // without the retry flag in the last catch.
                        var json = JObject.Parse(body);
                        // A missing token field becomes an empty token with lifetime 0, and a
                        // missing scope becomes null; callers treat an empty access token as no
                        // sign-in.
                        ITokenManager tokenManager = new TokenManager(
                            new Token((string)json["access_token"] ?? string.Empty, (int?)json["expires_in"] ?? 0),
                            new Token((string)json["refresh_token"] ?? string.Empty, (int?)json["refresh_expires_in"] ?? 0),
                            (string)json["scope"],
                            (string)json["session_state"]);
                        return Result.Ok(tokenManager);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Network-level errors, such as a refused connection, are retryable.
                return Result.Fail<ITokenManager>($"Authorization server not reached. {ex.Message}", true);
            }
            catch (Exception ex)
            {
                // Everything else, including an HttpClient timeout, which throws
                // TaskCanceledException, is reported without a retry flag.
                return Result.Fail<ITokenManager>($"Authorization failed. {ex.Message}");
            }
        }
    }
}
