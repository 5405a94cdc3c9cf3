/*
 * Describes one classified grain: its mineral, area and perimeters, plus its associations with
 * neighbouring grains. Each association gives the perimeter shared with a neighbour identified by
 * grain id, and AddGrainAssociations lets associations be added after the grain exists.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public interface IClassificationGrain
    {
        GrainId Id { get; }
        IReportingMineral MineralInfo { get; }
        AreaMicronsSquared Area { get; }
        LengthMicrons Perimeter { get; }
        LengthMicrons FreeSurfacePerimeter { get; }
        IReadOnlyList<IGrainAssociationInfo> GrainAssociations { get; }
        void AddGrainAssociations(IGrainAssociationInfo grainAssociationInfo);
    }

    public interface IGrainAssociationInfo
    {
        LengthMicrons SharedPerimeter { get; }
        GrainId NeighbouringId { get; }
    }
}
