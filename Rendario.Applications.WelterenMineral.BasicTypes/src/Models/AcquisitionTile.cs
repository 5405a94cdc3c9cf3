/*
 * Stores one tile of a tile set as flat integer columns. The constructor splits the tile id point
 * and the bounds rectangle into separate properties, and Bounds joins the four bound columns back
 * into a Rectangle that has no column of its own.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// One acquired tile of a tile set: its tile id and its bounds in stitched-image pixels.
    /// </summary>
    [Table("AcquisitionTile")]
    public class AcquisitionTile
    {
        /// <summary>
        /// Entity Framework can build instances through a parameterless constructor and then set
        /// the mapped properties; Obsolete makes any direct call from code raise a warning.
        /// </summary>
        [Obsolete]
        protected AcquisitionTile() { }

        public AcquisitionTile(Guid tileSetId, Point tileId, Rectangle bounds)
        {
            // Each instance gets a new key, so two tiles built with the same tile id are still
            // distinct rows.
            Id = Guid.NewGuid();
            TileSetId = tileSetId;
            TileIdX = tileId.X;
            TileIdY = tileId.Y;
            BoundsX = bounds.X;
            BoundsY = bounds.Y;
            BoundsWidth = bounds.Width;
            BoundsHeight = bounds.Height;
        }

        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid TileSetId { get; protected set; }

        public virtual int TileIdX { get; protected set; }

        public virtual int TileIdY { get; protected set; }

        public virtual int BoundsX { get; protected set; }

        public virtual int BoundsY { get; protected set; }

        public virtual int BoundsWidth { get; protected set; }

        public virtual int BoundsHeight { get; protected set; }

        [NotMapped]
        public Rectangle Bounds => new Rectangle(BoundsX, BoundsY, BoundsWidth, BoundsHeight);
    }
}
