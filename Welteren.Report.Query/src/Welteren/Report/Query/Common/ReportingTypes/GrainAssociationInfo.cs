/*
 * Immutable record of one neighbour of a grain: the neighbour's GrainId and the boundary length
 * the two share. GrainInfo.AddGrainAssociations reads it and treats a neighbour equal to
 * GrainId.BackgroundId as free surface.
 */
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace Welteren.Report.Query.Common.ReportingTypes
{
    public class GrainAssociationInfo : IGrainAssociationInfo
    {
        public GrainId NeighbouringId { get; }
        public Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons SharedPerimeter { get; }

        public GrainAssociationInfo(GrainId grainInfoId, Rendario.Applications.WelterenMineral.Report.Query.Common.LengthMicrons sharedLength)
        {
            NeighbouringId = grainInfoId;
            SharedPerimeter = sharedLength;
        }
    }
}
