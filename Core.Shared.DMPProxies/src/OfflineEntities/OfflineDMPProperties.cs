/*
 * Offline properties service. It reports the Offline marker as the version of the entity service.
 * Sending properties completes at once and does nothing with the data.
 */
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPProperties : IDMPProperties, IDMPVersion
    {
        public Task<IReadOnlyDictionary<string, string>> GetVersionsAsync(TimeSpan timeout = default) =>
            Task.FromResult((IReadOnlyDictionary<string, string>)new Dictionary<string, string> { { Constants.DMPEntityService, Core.Shared.Utilities.Constants.Offline } });

        public Task SendPropertiesAsync(PropertiesModel properties, string accessToken, TimeSpan timeout = default) => Task.CompletedTask;
    }
}
