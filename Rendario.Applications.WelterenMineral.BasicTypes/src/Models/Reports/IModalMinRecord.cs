/*
 * Pairs a compositional range id with a pixel area, and lists the kinds of mineral association
 * record.
 */
using System;


namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    public interface IModalMinRecord
    {
        Guid CompositionalRangeId { get; }
        double PixelArea { get; }
    }

    public enum MineralAssociationRecordType
    {
        Mineral,
        Porosity,
        Organics
    }
}
