using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The weight percent of one element in one grain, quantified from the grain's long-count sum spectrum.
    /// Keyed by grain and atomic number, so each element appears at most once per grain.
    /// </summary>
    [Table("GrainElementQuant")]
    public class GrainElementQuant
    {
        public GrainElementQuant(IGrain grain, int atomicNumber, double weightPercent)
        {
            GrainId = grain.Id;
            AtomicNumber = atomicNumber;
            WeightPercent = weightPercent;
        }

        protected GrainElementQuant()
        {
        }

        [Key, Column(Order = 0)]
        public virtual Guid GrainId { get; protected set; }

        [Key, Column(Order = 1)]
        public virtual int AtomicNumber { get; protected set; }

        public virtual double WeightPercent { get; protected set; }
    }
}
