/*
 * Maps one concentration per element of a measured point to the ElementalClassificationRecords
 * table, keyed by the point's Id together with the element number.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("ElementalClassificationRecords")]
    public class QuantifiedElement
    {
        /// <summary>
        /// Copies the measured point's Id into Id so the composite key and the Id foreign key
        /// agree; a null measuredSpectrum throws before any property is set.
        /// </summary>
        public QuantifiedElement(MeasuredPoint measuredSpectrum, int element, double concentration)
        {
            this.Id = measuredSpectrum.Id;
            this.MeasuredSpectrum = measuredSpectrum;
            this.Element = element;
            this.Concentration = concentration;
        }


        protected QuantifiedElement()
        {
        }


        [Key]
        [Column(Order = 0)]
        public virtual Guid Id { get; protected set; }

        [ForeignKey("Id")]
        public virtual MeasuredPoint MeasuredSpectrum { get; protected set; }

        [Key]
        [Column(Order = 1)]
        public virtual int Element { get; protected set; }

        public virtual double Concentration { get; protected set; }
    }
}
