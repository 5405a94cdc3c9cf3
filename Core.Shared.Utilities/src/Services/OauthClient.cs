/*
 * Obtains OAuth tokens by posting form data to the configured authorization URL, built either from
 * a username and password or from a refresh token. Building the form, posting it and supplying the
 * headers are left to OauthServiceBase; this class only chooses the parameters. TokenManager
 * starts as the shared unauthorized instance, and Revoke puts it back locally without contacting
 * the server.
 */
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Services;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Core.Shared.Utilities.Services
{
    public class OAuthClient : OauthServiceBase, IOAuthClient
    {
        public ITokenManager TokenManager { get; private set; } = UnAuthorizedTokenManager.Instance;
        public OAuthClient(HttpClient httpClient, AuthConfig config) : base(httpClient, config)
        {
        }


        public async Task<Result<ITokenManager>> GetAccessTokenAsync(string username, string password)
        {
            IDictionary<string, string> formData = CreateLoginParameters(Config.ClientId, username, password);
            return await PostAsync(Config.AuthorizationUrl, formData, OAuthRequestHeaders);
        }

        public async Task<Result<ITokenManager>> RefreshAccessTokenAsync(string refreshToken)
        {
            IDictionary<string, string> formData = CreateRefreshParameters(Config.ClientId, refreshToken);
            
            return await PostAsync(Config.AuthorizationUrl, formData, OAuthRequestHeaders);
        }

        public Task Revoke()
        {
            TokenManager = UnAuthorizedTokenManager.Instance;

            return Task.CompletedTask;
        }
    }
}
