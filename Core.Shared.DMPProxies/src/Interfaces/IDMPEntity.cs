/*
 * Declares read access to one entity model type: a single item by id, every item, or the items
 * under one parent id, each call needing an access token.
 */
using Core.Shared.DMPProxies.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPEntity<T> : IDMPVersion
        where T : EntityBaseModel
    {
        Task<T> GetAsync(string accessToken, string id, TimeSpan timeout = default(TimeSpan));
        Task<IEnumerable<T>> GetAllAsync(string accessToken, TimeSpan timeout = default(TimeSpan));
        /// <summary>
        /// Also inherits version lookup from IDMPVersion.
        /// </summary>
        Task<IEnumerable<T>> GetByParentAsync(string accessToken, string parentId, TimeSpan timeout = default(TimeSpan));
    }
}
