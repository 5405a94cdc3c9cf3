/*
 * Strongly typed id for compositional ranges. UnclassifiedId is created once, at type
 * initialization, by wrapping the Id of the Unclassified compositional range from the basic
 * solid-solution types.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public sealed class CompositionalRangeId : StronglyTypedGuid<CompositionalRangeId>
    {
        public static readonly CompositionalRangeId UnclassifiedId = StronglyTypedGuid<CompositionalRangeId>.Create(Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange.Id);
    }
}
