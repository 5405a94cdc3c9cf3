/*
 * Generic base for the entity proxies. It keeps the HTTP client and the endpoint URL and builds
 * the GET URLs for one item, for the full list and for the children of a parent. Subclasses change
 * the parent query parameter by overriding FormatGetByParentUrl, and refuse unsupported lookups by
 * overriding the public methods so they throw. Each GET passes the access token and timeout
 * straight to IDMPHttpClient.Get.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public class DMPEntityBase<T> : IDMPEntity<T> where T : EntityBaseModel
    {
        protected IDMPHttpClient DMPHttpClient { get; }
        protected string EndpointUrl { get; }

        protected DMPEntityBase(IDMPHttpClient dmpHttpClient, string endpointUrl)
        {
            // A null client fails at construction, while endpointUrl is stored as given without
            // any check.
            this.DMPHttpClient = dmpHttpClient ?? throw new ArgumentNullException(nameof(dmpHttpClient));
            this.EndpointUrl = endpointUrl;
        }

        protected virtual string FormatGetByParentUrl(string parentId)
        {
            // Default child query, e.g. parent "5" gives EndpointUrl?parentId=5; subclasses
            // override this to use their own parameter name.
            return this.EndpointUrl + "?parentId=" + parentId;
        }

        public virtual Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default)
        {
            // Makes no remote call and returns an already completed task that reports the entity
            // service with an unknown version.
            return Task.FromResult<IReadOnlyDictionary<string, string>>(
                new Dictionary<string, string>
                {
                    {Constants.DMPEntityService, Utilities.Constants.Unknown}
                });
        }

        public virtual async Task<IEnumerable<T>> GetByParentAsync(string accessToken, string parentId, TimeSpan timeout = default)
        {
            var result = await this.DMPHttpClient.Get<IEnumerable<T>>(FormatGetByParentUrl(parentId), accessToken, timeout);
            return result;
        }

        public virtual async Task<IEnumerable<T>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            var result = await this.DMPHttpClient.Get<IEnumerable<T>>(this.EndpointUrl, accessToken, timeout);
            return result;
        }

        public virtual async Task<T> GetAsync(string accessToken, string id, TimeSpan timeout = default)
        {
            // A single item is fetched from EndpointUrl/{id}, e.g. id "3" gives EndpointUrl/3.
            var result = await this.DMPHttpClient.Get<T>(this.EndpointUrl + "/" + id, accessToken, timeout);
            return result;
        }
    }
}
