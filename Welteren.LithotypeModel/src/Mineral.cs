/*
 * Persisted mineral record in the Mineral table, identified by a Guid and belonging to one mineral
 * list. The four required names, Class, Group, MineralName and MineralVariety, are the keys that
 * rule-set end members use to find minerals, so every level must hold a value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralId;

namespace Welteren.LithotypeModel
{
    [Table("Mineral")]
    public class Mineral : IIdSource
    {
        public virtual Guid MineralListId { get; protected set; }
        public virtual Guid Id { get; protected set; }

        [Required]
        public virtual string Class { get; protected set; }

        [Required]
        public virtual string Group { get; protected set; }

        [Required]
        public virtual string MineralName { get; protected set; }

        [Required]
        public virtual string MineralVariety { get; protected set; }


        // For use by EF OR/M
        protected Mineral() { }

        /// <summary>
        /// Explicit implementation: Id is visible as Guid only when the object is used through
        /// IIdSource.
        /// </summary>
        Guid IIdSource.Guid { get { return Id; } }

        public Mineral(Guid id, Guid mineralListId, string @class, string group, string mineralName, string mineralVariety)
        {
            Id = id;
            MineralListId = mineralListId;
            Class = @class;
            Group = group;
            MineralName = mineralName;
            MineralVariety = mineralVariety;
        }
    }
}
