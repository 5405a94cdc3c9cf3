namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// The particle a measured point lies in; a null particle when it lies in none.
    /// </summary>
    [Table("MeasuredPointParticleLookup")]
    public class MeasuredPointParticleLookup
    {
        public MeasuredPointParticleLookup(Guid measuredPointId, Guid? particleId)
        {
            MeasuredPointId = measuredPointId;
            ParticleId = particleId;
        }

        protected MeasuredPointParticleLookup()
        {
        }

        [Key]
        [Column("MeasuredPoint_Id")]
        public virtual Guid MeasuredPointId { get; protected set; }

        [Column("Particle_Id")]
        public virtual Guid? ParticleId { get; protected set; }
    }
}
