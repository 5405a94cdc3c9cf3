/*
 * A mineral identified by a compositional range id, with a display name and density.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface IReportingMineral
    {
        CompositionalRangeId Id { get; }
        string Name { get; }

        Densitygcm3 Density { get; }
    }
}
