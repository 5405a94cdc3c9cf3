/*
 * Maps the ElementalAssay table: one percentage per element, keyed only by atomic number, so the
 * mapping expects each atomic number once per result set.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("ElementalAssay")]
    public class ElementalAssay
    {
        /// <summary>
        /// default ctor for ORM's only
        /// </summary>
        [Obsolete]
        public ElementalAssay()
        {
        }


        /// <summary>
        /// Stores both values as given; the percentage is not range-checked.
        /// </summary>
        public ElementalAssay(int atomicNumber, double percentage)
        {
            this.AtomicNumber = atomicNumber;
            this.Percentage = percentage;
        }

        [Key]
        public virtual int AtomicNumber { get; private set; }

        public virtual double Percentage { get; private set; }
    }
}
