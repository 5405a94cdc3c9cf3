/*
 * Holds one result row for a tile set: a histogram, plus the property descriptor, mineral or
 * atomic number it belongs to when these are set. The tile set constructor gives the row a new
 * sequential Guid key; the parameterless one leaves Id unset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class TileSetResults
    {
        public TileSetResults()
        {
        }

        /// <summary>
        /// Sets only the TileSet navigation property, not TileSetId.
        /// </summary>
        public TileSetResults(TileSet tileSet)
        {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            TileSet = tileSet;
        }

        [Key]
        public virtual Guid Id { get; set; }

        [ForeignKey("TileSetId")]
        public virtual TileSet TileSet { get; set; }

        [Column("TileSet_Id")]
        public virtual Guid TileSetId { get; set; }

        [ForeignKey("HistogramId")]
        public virtual Histogram Histogram { get; set; }

        /// <summary>
        /// The histogram id is required, while the descriptor, mineral and atomic number below are
        /// nullable and may be absent.
        /// </summary>
        [Column("Histogram_Id")]
        public virtual Guid HistogramId { get; set; }
        [ForeignKey("PropertyDescriptorId")]
        public virtual PropertyDescriptor Property { get; set; }

        [Column("PropertyDescriptor_Id")]
        public virtual Guid? PropertyDescriptorId { get; set; }
        [ForeignKey("MineralId")]
        public virtual Mineral Mineral { get; set; }

        [Column("Mineral_Id")]
        public virtual Guid? MineralId { get; set; }

        public virtual int? AtomicNumber { get; set; }
    }
}
