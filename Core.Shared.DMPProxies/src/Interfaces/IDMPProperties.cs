/*
 * Sends a properties model with an access token, and inherits version lookup from IDMPVersion.
 */
using Core.Shared.DMPProxies.Models;
using System;
using System.Threading.Tasks;

namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPProperties : IDMPVersion
    {
        Task SendPropertiesAsync(PropertiesModel properties, string accessToken, TimeSpan timeout = default(TimeSpan));
    }
}
