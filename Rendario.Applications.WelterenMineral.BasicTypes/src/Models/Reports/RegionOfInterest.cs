/*
 * Rectangular region of a tile set used in reports, numbered by RoiNumber, with two reserved
 * codes: 0 for the whole measurement and -1 for the region a classification was limited to. Every
 * public creation path goes through the private constructor, which draws a sequential id and
 * stores the rectangle as four columns. The protected constructor starts both record lists empty.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using Rendario.Applications.WelterenMineral.BasicTypes.Annotations;
    using Rendario.Applications.WelterenMineral.Utils.Databases;

    [Table("RegionsOfInterest")]
    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    public class RegionOfInterest
    {
        public static int EntireMeasurementRoiCode => 0;

        public static string MeasurementRoiName => "Measurement";

        /// <summary>
        /// Reserved number of the regions a classification was limited to.
        /// </summary>
        public static int ClassifiedRoiCode => -1;

        public RegionOfInterest(Guid tileSetId, int roiNumber, Rectangle area)
            : this(tileSetId, roiNumber, BuildRoiName(roiNumber), area)
        {
            // The check runs after the chained constructors have finished, so the id has already
            // been drawn when it throws. Only 0 is rejected; negative numbers, including -1, pass.
            if (roiNumber == EntireMeasurementRoiCode)
            {
                throw new ArgumentOutOfRangeException(nameof(roiNumber), "You cannot create a region of interest for the measurement with this constructor");
            }
        }

        /// <summary>
        /// Measurement region: number 0 with the name "Measurement".
        /// </summary>
        public RegionOfInterest(Guid tileSetId, Rectangle area)
            : this(tileSetId, EntireMeasurementRoiCode, BuildRoiName(EntireMeasurementRoiCode), area)
        {
        }

        private RegionOfInterest(Guid tileSetId, int roiNumber, string name, Rectangle area)
            : this()
        {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            TileSetId = tileSetId;
            RoiNumber = roiNumber;
            Name = name;
            PositionX = area.X;
            PositionY = area.Y;
            Width = area.Width;
            Height = area.Height;
        }

        /// <summary>
        /// A region the classification of the tile set is limited to.
        /// </summary>
        public static RegionOfInterest CreateClassifiedRoi(Guid tileSetId, Rectangle area)
        {
            // Supplies its own name, so BuildRoiName, which would give "ROI -1", is not used.
            return new RegionOfInterest(tileSetId, ClassifiedRoiCode, "Classified region", area);
        }

        /// <summary>
        /// For serialization only
        /// </summary>
        protected RegionOfInterest()
        {
            // The private constructor chains here, so every constructed region starts with
            // non-null lists.
            ModalMinRecords = new List<ModalMinRoiRecord>();
            MineralAssociationRecords = new List<MineralAssociationRecord>();
        }

        /// <summary>
        /// 0 gives "Measurement"; any other number n gives "ROI n", for example 3 gives "ROI 3".
        /// </summary>
        public static string BuildRoiName(int roiNumber)
        {
            return roiNumber == EntireMeasurementRoiCode
                ? MeasurementRoiName
                : $"ROI {roiNumber}";
        }

        [Key]
        public virtual Guid Id { get; protected set; }

        [AllowedNull]
        public virtual Guid TileSetId { get; protected set; }

        public virtual int RoiNumber { get; protected set; }

        public virtual string Name { get; protected set; }

        public virtual int PositionX { get; protected set; }

        public virtual int PositionY { get; protected set; }

        public virtual int Width { get; protected set; }

        public virtual int Height { get; protected set; }

        [Obsolete]
        [Column("PixelsXrayed")]
        public virtual int? Unused { get; set; }

        public virtual List<ModalMinRoiRecord> ModalMinRecords { get; protected set; }

        /// <summary>
        /// Not mapped, so this list is held only in memory alongside the region.
        /// </summary>
        [NotMapped]
        public virtual List<MineralAssociationRecord> MineralAssociationRecords { get; protected set; }

        /// <summary>
        /// Rebuilds the area from the four stored columns, the inverse of the private constructor.
        /// </summary>
        [NotMapped]
        public Rectangle Rectangle => new Rectangle(PositionX, PositionY, Width, Height);
    }
}
