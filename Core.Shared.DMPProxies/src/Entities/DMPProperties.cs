/*
 * Sends property values to the entity service. It does not derive from the entity base class and
 * offers only a fixed version report and a POST of a PropertiesModel to the endpoint URL.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPProperties : IDMPProperties
    {
        private IDMPHttpClient DMPHttpClient { get; }
        private string EndpointUrl { get; }

        public DMPProperties(IDMPHttpClient dmpHttpClient, string endpointUrl)
        {
            // A null client fails here rather than on the first send, and the endpoint URL is
            // stored unchecked.
            this.DMPHttpClient = dmpHttpClient ?? throw new ArgumentNullException(nameof(dmpHttpClient));
            this.EndpointUrl = endpointUrl;
        }

        public Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default)
        {
            // Answers without a network call and reports the entity service with an unknown
            // version.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>
                {
                    {Constants.DMPEntityService, Utilities.Constants.Unknown}
                });
        }

        public async Task SendPropertiesAsync(PropertiesModel properties, string accessToken, TimeSpan timeout = default)
        {
            // The response text returned by the POST is ignored, and the task completes once the
            // client call does.
            await this.DMPHttpClient.Post<PropertiesModel>(properties, this.EndpointUrl, accessToken, timeout);
        }
    }
}
