/*
 * Immutable mineral description used by grains: a compositional range id, a display name and a
 * density, all set in the constructor. GetWeight reads Density to turn a grain's area into weight,
 * and ToString shows the name and density.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class MineralInfo : IReportingMineral
    {
        public MineralInfo(CompositionalRangeId mineralId, string name, Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 density)
        {
            Id = mineralId;
            Name = name;
            Density = density;
        }

        public CompositionalRangeId Id { get; }

        public string Name { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.Densitygcm3 Density { get; }

        public override string ToString()
        {
            return $"{Name} ({Density})";
        }
    }
}
