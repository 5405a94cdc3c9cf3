using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ElementReferenceSpectra")]
    public class ElementReferenceSpectrum : XRaySpectrum
    {
        /// <summary>
        /// Creates a new instance having channel counts.
        /// </summary>
        /// <param name="systemConfig">The system config.</param>
        /// <param name="energyPerChannelKeV">The energy per channel in keV.</param>
        /// <param name="zeroPeakChannelOffset">The zero peak index.</param>
        /// <param name="channelCounts">The array of channel channelCounts.</param>
        /// <param name="atomicNumber">The atomic number of the element of this instance.</param>
        public ElementReferenceSpectrum(SystemConfiguration systemConfig, double energyPerChannelKeV, int zeroPeakChannelOffset, IReadOnlyList<long> channelCounts, int atomicNumber)
            : base(systemConfig, energyPerChannelKeV, zeroPeakChannelOffset, channelCounts) => AtomicNumber = atomicNumber;

        /// <summary>
        /// Parameterless constructor for the persistence layer; AtomicNumber stays 0 until loaded.
        /// </summary>
        protected ElementReferenceSpectrum()
        {
        }

        /// <summary>
        /// Required has no effect on a non-nullable int; the value defaults to 0, so validation
        /// never flags a missing atomic number.
        /// </summary>
        [Required]
        public virtual int AtomicNumber
        {
            get => atomicNumber;
            protected set
            {
                if (atomicNumber == value) return;
                atomicNumber = value;
                RaisePropertyChanged(nameof(AtomicNumber));
            }
        }
        private int atomicNumber;
    }
}
