/*
 * Maps a read-only row holding the width and height of one tile set. The only constructor and
 * every setter are protected, so instances come from queries.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// A tile set's measurement size in pixels (database view MeasurementSizeView).
    /// </summary>
    [Table("MeasurementSizeView")]
    public class MeasurementSizeView
    {
        protected MeasurementSizeView()
        {
        }

        [Key]
        public virtual Guid TileSetId { get; protected set; }

        public virtual int WidthPixels { get; protected set; }

        public virtual int HeightPixels { get; protected set; }

        /// <summary>
        /// Combines the two columns; for example, 2048 and 1536 give Size(2048, 1536).
        /// </summary>
        [NotMapped]
        public Size MeasurementSizePixels => new Size(WidthPixels, HeightPixels);
    }
}
