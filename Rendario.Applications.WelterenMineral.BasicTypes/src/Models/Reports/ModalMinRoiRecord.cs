namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
    using Rendario.Applications.WelterenMineral.Utils.Databases;

    /// <summary>
    /// Records whereby we can quickly saturate our ROI's for 
    /// compositional range (mineral identification). 
    /// 
    /// Any given ROI can have many records. The sum of the 
    /// <see cref="PixelArea" />'s of all records for a particular
    /// ROI would result in the ROI's total area.
    /// </summary>
    [Table("ModalMinRoiRecords")]
    public class ModalMinRoiRecord : IModalMinRecord
    {
        /// <summary>
        /// Normal ROI record
        /// </summary>
        public ModalMinRoiRecord(Guid tilesetId, SolidSolutionCompositionalRangeId compositionalRangeId, RegionOfInterest roi, double areaSquareMicrons)
        {
            // A sequential id is generated for every record, so records for the same ROI and range
            // stay distinct.
            this.Id = DatabaseGuidFactory.NextSequentialGuid();

            // Only the range id is stored, and the navigation property is left for the ORM to
            // load. Null arguments throw here.
            this.CompositionalRangeId = compositionalRangeId.CompositionalRange.Id;
            // The area in square microns is stored under the name PixelArea.
            this.PixelArea = areaSquareMicrons;
            this.TileSetId = tilesetId;
            // Only the ROI id is kept. The ROI object itself is not retained.
            this.RegionOfInterestId = roi.Id;
        }


        /// <summary>
        /// This ctor is to be used only by "dumb" code
        /// like ORMs.
        /// </summary>
        [Obsolete]
        protected ModalMinRoiRecord()
        {
        }

        [Column("Id", Order = 0)]
        [Key]
        public virtual Guid Id { get; protected set; }

        [Key]
        [Column("CompositionalRangeId", Order = 1)]
        public virtual Guid CompositionalRangeId { get; protected set; }

        [ForeignKey("CompositionalRangeId")]
        public virtual CompositionalRange CompositionalRange { get; protected set; }

        public virtual double PixelArea { get; protected set; }

        public virtual Guid TileSetId { get; protected set; }

        public virtual Guid RegionOfInterestId { get; protected set; }

        [ForeignKey("RegionOfInterestId")]
        public virtual RegionOfInterest RegionOfInterest { get; protected set; }
    }
}
