/*
 * Strongly typed id for reporting-group entries; ReportingParticle keys its per-group totals by
 * it.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public sealed class SecondaryListEntryId : StronglyTypedGuid<SecondaryListEntryId>
    {
    }
}
