/*
 * Holds a grain's pixel mask, mapped onto the Grains table and keyed by the grain's Id, using
 * MaskBase's lazy serialised storage; Mask is redeclared only to forward both accessors to the
 * base.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("Grains")]
    public class GrainMask: MaskBase
    {
        public GrainMask(Guid grainId, byte[,,] mask) {
            GrainId = grainId;
            Mask = mask;
        }

        [Obsolete]
        public GrainMask() { }
        
        [Key]
        public virtual Guid GrainId { get; protected set; }

        [NotMapped]
        public new byte[,,] Mask {
            get => base.Mask;
            protected set => base.Mask = value;
        }
    }
}
