/*
 * Base contract that gives versions as a read-only dictionary of string keys and values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPVersion
    {
        Task<IReadOnlyDictionary<string,string>> GetVersionsAsync(TimeSpan timeout = default(TimeSpan));
    }
}
