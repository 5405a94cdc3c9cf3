/*
 * Holds a fragment's pixel mask on the ParticleFragments table, keyed by the fragment's Id, using
 * MaskBase's lazy serialised storage; the keyed constructor sets the mask immediately.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ParticleFragments")]
    public class ParticleFragmentMask : MaskBase
    {
        public ParticleFragmentMask(Guid particleFragmentId, byte[,,] mask) {
            ParticleFragmentId = particleFragmentId;
            Mask = mask;
        }

        [Obsolete]
        public ParticleFragmentMask() { }

        /* Required for EF */
        [Key]
        public virtual Guid ParticleFragmentId { get; protected set; }
    }
}
