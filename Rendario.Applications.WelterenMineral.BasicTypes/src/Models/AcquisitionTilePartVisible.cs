/*
 * Stores one visible rectangle of an acquisition tile as four integer columns, plus the id of the
 * tile it belongs to. A tile whose visible part is not a single rectangle takes several rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// One rectangle, in stitched-image pixels, of the part of an acquisition tile that no earlier tile covers.
    /// </summary>
    [Table("AcquisitionTilePartVisible")]
    public class AcquisitionTilePartVisible
    {
        [Obsolete]
        protected AcquisitionTilePartVisible() { }

        public AcquisitionTilePartVisible(Guid acquisitionTileId, Rectangle visiblePart)
        {
            // Each row gets its own new key, so storing the same rectangle twice makes two rows.
            Id = Guid.NewGuid();
            AcquisitionTileId = acquisitionTileId;
            X = visiblePart.X;
            Y = visiblePart.Y;
            Width = visiblePart.Width;
            Height = visiblePart.Height;
        }

        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid AcquisitionTileId { get; protected set; }

        public virtual int X { get; protected set; }

        public virtual int Y { get; protected set; }

        public virtual int Width { get; protected set; }

        public virtual int Height { get; protected set; }

        [NotMapped]
        public Rectangle VisiblePart => new Rectangle(X, Y, Width, Height);
    }
}
