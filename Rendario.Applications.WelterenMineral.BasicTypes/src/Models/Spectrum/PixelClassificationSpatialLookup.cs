/*
 * Table row mapping a global pixel position in a tile set to the measured point there. The public
 * constructor splits a Point into the two position columns.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Drawing;

    [Table("PixelClassificationSpatialLookup")]
    public class PixelClassificationSpatialLookup
    {
        protected PixelClassificationSpatialLookup()
        {
        }

        public PixelClassificationSpatialLookup(Guid tileSetId, Guid measuredPointId, Point globalLocation)
        {
            TileSetId = tileSetId;
            MeasuredPointId = measuredPointId;
            GlobalPositionX = globalLocation.X;
            GlobalPositionY = globalLocation.Y;
        }


        /// <summary>
        /// Foreign key column for MeasuredPoint; it is not part of the key.
        /// </summary>
        [Column("MeasuredPoint_Id")]
        [ForeignKey(nameof(MeasuredPoint))]
        public Guid MeasuredPointId { get; protected set; }

        public virtual MeasuredPoint MeasuredPoint { get; protected set; }

        /// <summary>
        /// The key is TileSetId, GlobalPositionX, GlobalPositionY, so each tile set has at most one
        /// row per global position.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public virtual Guid TileSetId { get; protected set; }

        [Key]
        [Column(Order = 1)]
        public virtual int GlobalPositionX { get; protected set; }

        [Column(Order = 2)]
        [Key]
        public virtual int GlobalPositionY { get; protected set; }
    }
}
