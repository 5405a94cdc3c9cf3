/*
 * Base for the offline entity services. It keeps a list seeded through the constructor and answers
 * get, list and by-parent queries from it. It reports the Offline marker as the service version.
 * The token and timeout arguments are accepted but not used.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public class OfflineDMPEntities<T> : IDMPEntity<T>, IDMPVersion where T : EntityBaseModel
    {
        /// <summary>
        /// Subclasses such as OfflineDMPDatasets write to this list, so their additions show up in
        /// the queries below.
        /// </summary>
        protected List<T> Entities { get; } = new List<T>();

        public OfflineDMPEntities(IEnumerable<T> entities)
        {
            Entities.AddRange(entities);
        }

        /// <summary>
        /// One entry: Constants.DMPEntityService maps to the Offline marker.
        /// </summary>
        public Task<IReadOnlyDictionary<String, String>> GetVersionsAsync(TimeSpan timeout = default) =>
            Task.FromResult((IReadOnlyDictionary<String, String>)new Dictionary<string, string> { { Constants.DMPEntityService, Core.Shared.Utilities.Constants.Offline } });

        /// <summary>
        /// Returns the first match by exact id, or null when none exists.
        /// </summary>
        public Task<T> GetAsync(string accessToken, string id, TimeSpan timeout = default) => Task.FromResult(Entities.FirstOrDefault(x => x.Id == id));

        /// <summary>
        /// ToList takes a snapshot, so later additions do not show up in a result that has already
        /// been returned.
        /// </summary>
        public Task<IEnumerable<T>> GetAllAsync(string accessToken, TimeSpan timeout = default) => Task.FromResult(Entities.ToList().AsEnumerable());

        /// <summary>
        /// Where is lazy: the filter runs over the live list when it is enumerated, so entities
        /// added before then are included.
        /// </summary>
        public Task<IEnumerable<T>> GetByParentAsync(string accessToken, string parentId, TimeSpan timeout = default) => Task.FromResult(Entities.Where(entity => entity.ParentId == parentId));
    }
}
