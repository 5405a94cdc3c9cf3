/*
 * Row type for the ColorModalParticleMass result set: for each tile set, mineral and particle it
 * carries the mineral's colour and name plus a minimum particle area and weight.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    /// <summary>
    /// Recordset result produced from some stored procs
    /// in the tiled data reader.
    /// </summary>
    [Table("ColorModalParticleMass")]
    public class ColorModalParticleMass
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ColorModalParticleMass()
        {
        }


        /// <summary>
        /// Assigns each argument to the property of the same name with no checks, so any range
        /// rules on area or weight must be enforced by the caller.
        /// </summary>
        public ColorModalParticleMass(Guid tileSetId, Guid mineralId, Guid particleId,string mineralColor,string mineralName,double minParticleArea,double minParticleWeight)
        {
            this.TileSetId = tileSetId;
            this.MineralId = mineralId;
            this.ParticleId = particleId;
            this.MineralColor = mineralColor;
            this.MineralName = mineralName;
            this.MinParticleArea = minParticleArea;
            this.MinParticleWeight = minParticleWeight;
        }

        /// <summary>
        /// TileSetId, MineralId and ParticleId together form the composite key in that column
        /// order, so the mapping treats each tile set, mineral and particle combination as one row.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public virtual Guid TileSetId { get; private set; }

        [Column(Order = 1)]
        [Key]
        public virtual Guid MineralId { get; private set; }

        [Key]
        [Column(Order = 2)]
        public virtual Guid ParticleId { get; private set; }

        public virtual string MineralColor { get; private set; }

        public virtual string MineralName { get; private set; }
        
        public virtual double MinParticleArea { get; private set; }
        
        public virtual double MinParticleWeight { get; private set; }
    }
}
