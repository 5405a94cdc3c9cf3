using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// How long a measurement's acquisition took, as the measurement stored it.
    /// </summary>
    [Table("MeasurementDuration")]
    public class MeasurementDuration
    {
        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual double? AcquisitionDurationSeconds { get; protected set; }
    }
}
