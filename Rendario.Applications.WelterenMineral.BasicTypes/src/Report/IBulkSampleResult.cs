/*
 * Read-only view of a bulk result, a per-key value map and a per-key percent map, implemented by
 * BulkSampleResultBase.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    public interface IBulkSampleResult<TKey>
    {
        Dictionary<TKey, double> BulkValue { get; }

        Dictionary<TKey, double> BulkValuePercent { get; }
    }
}
