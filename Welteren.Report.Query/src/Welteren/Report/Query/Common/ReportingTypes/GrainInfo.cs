/*
 * Describes one classified grain. Its id, mineral, area and perimeter are fixed at construction,
 * while its neighbour list and free-surface perimeter grow as associations are added. Every
 * association is stored, and an association whose neighbour is the background also adds its shared
 * length to FreeSurfacePerimeter. That total therefore equals the background lengths added so far.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common;
using System.Collections.Generic;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public sealed class GrainInfo : IClassificationGrain
    {
        /// <summary>
        /// Backing list, exposed read-only through GrainAssociations; only AddGrainAssociations
        /// appends to it.
        /// </summary>
        private readonly List<IGrainAssociationInfo> grainAssociations;

        public GrainInfo(GrainId id, IReportingMineral mineralInfo, Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared grainArea, Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons perimeterLength)
        {
            Id = id;
            MineralInfo = mineralInfo;
            Area = grainArea;
            Perimeter = perimeterLength;
            grainAssociations = new List<IGrainAssociationInfo>();
        }

        public GrainId Id { get; }

        public IReportingMineral MineralInfo { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.AreaMicronsSquared Area { get; }

        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons Perimeter { get; }

        /// <summary>
        /// Starts at zero and changes only in AddGrainAssociations.
        /// </summary>
        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons FreeSurfacePerimeter { get; private set; } = Rendario.Applications.WelterenMineral.Report.Query.Common.StronglyTypedDouble<Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons>.Zero();

        public override string ToString()
        {
            return $"[{Id}]-{MineralInfo.Name}({MineralInfo.Id}) {Area}, {this.GetWeight()} ({Perimeter} external perimeter)";
        }

        public IReadOnlyList<IGrainAssociationInfo> GrainAssociations => grainAssociations;

        /// <summary>
        /// Duplicates are not filtered. Adding the same background association twice, with 12 each
        /// time, gives 24, and both entries stay in the list.
        /// </summary>
        public void AddGrainAssociations(IGrainAssociationInfo grainAssociationInfo)
        {
            if (grainAssociationInfo.NeighbouringId == GrainId.BackgroundId)
            {
                FreeSurfacePerimeter += grainAssociationInfo.SharedPerimeter;
            }

            grainAssociations.Add(grainAssociationInfo);
        }
    }
}
