/*
 * Holds one mineral's id, colour and name as a row of the ColorMinRecords table, with a readable
 * text form for display or logging.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("ColorMinRecords")]
    public class ColorMinRecords
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ColorMinRecords()
        {
        }


        public ColorMinRecords(Guid mineralId,string mineralColor,string mineralName)
        {
            this.MineralId = mineralId;
            this.MineralColor = mineralColor;
            this.MineralName = mineralName;
        }

        [Key]
        public virtual Guid MineralId { get; private set; }

        public virtual string MineralColor { get; private set; }

        public virtual string MineralName { get; private set; }

        /// <summary>
        /// Gives the name, then the colour in parentheses, then the id, e.g. "Quartz (Red) - "
        /// followed by the Guid.
        /// </summary>
        public override string ToString() 
            => $"{this.MineralName} ({this.MineralColor}) - {this.MineralId}";
    }
}
