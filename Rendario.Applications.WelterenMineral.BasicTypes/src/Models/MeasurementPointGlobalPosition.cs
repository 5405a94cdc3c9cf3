using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// A measured point's represented region in stitched-image pixels (the view of the same name over the pixel classifications).
    /// </summary>
    [Table("MeasurementPointGlobalPosition")]
    public class MeasurementPointGlobalPosition
    {
        [Key]
        public virtual Guid MeasuredPointId { get; protected set; }

        public virtual int MinX { get; protected set; }

        public virtual int MinY { get; protected set; }

        public virtual int MaxX { get; protected set; }

        public virtual int MaxY { get; protected set; }

        /// <summary>Max is exclusive, as PixelClassification.GlobalBounds stores it.</summary>
        [NotMapped]
        public Rectangle GlobalBounds => Rectangle.FromLTRB(MinX, MinY, MaxX, MaxY);
    }
}
