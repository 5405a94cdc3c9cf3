/*
 * Table row indexing a measured point by tile set, tile coordinates and position. Only the
 * protected constructor exists, so instances come from materialization or subclasses.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Spectrum
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("MeasuredPointSpatialLookup")]
    public class MeasuredPointSpatialLookup
    {
        protected MeasuredPointSpatialLookup()
        {
        }

        [ForeignKey(nameof(MeasuredPoint))]
        [Column("MeasuredPoint_Id")]
        [Obsolete]
        public Guid MeasuredPointId { get; protected set; }

        public virtual MeasuredPoint MeasuredPoint { get; protected set; }

        /// <summary>
        /// The five key columns, in order TileSetId, TileX, TileY, PositionX and PositionY, allow
        /// one row per position within each tile of a tile set.
        /// </summary>
        [Column(Order = 0)]
        [Key]
        public virtual Guid TileSetId { get; protected set; }

        [Column(Order = 1)]
        [Key]
        public virtual int TileX { get; protected set; }

        [Column(Order = 2)]
        [Key]
        public virtual int TileY { get; protected set; }

        [Key]
        [Column(Order = 3)]
        public virtual int PositionX { get; protected set; }

        [Column(Order = 4)]
        [Key]
        public virtual int PositionY { get; protected set; }
    }
}
