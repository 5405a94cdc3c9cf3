using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// This is the child table of the spectrum table (no concept of a MreSpectrumProperty is necessary in this class)
    /// </summary>
    [Table("SpectrumProperty")]
    public class MreSpectrumProperty : MreProperty, TypeSafeId<MreSpectrumProperty>.IIdSource
    {
        private MineralReferenceSpectrum _spectrum;

        /// <summary>
        /// Gets or sets the spectrum.
        /// </summary>
        /// <value>
        /// The spectrum.
        /// </value>
        [ForeignKey("SpectrumId")]
        public virtual MineralReferenceSpectrum Spectrum
        {
            get => _spectrum;
            // The spectrum is assigned by EF or subclasses, not by callers.
            protected set
            {
                if (Equals(_spectrum, value)) { return; }
                _spectrum = value;
                RaisePropertyChanged();
            }
        }

        private Guid _spectrumId;

        /// <summary>
        /// Gets or sets the spectrum identifier.
        /// </summary>
        /// <value>
        /// The spectrum identifier.
        /// </value>
        [Column("Spectrum_Id")]
        protected virtual Guid SpectrumId
        {
            get => _spectrumId;
            set
            {
                if (EqualityComparer<Guid>.Default.Equals(_spectrumId, value)) { return; }
                _spectrumId = value;
                RaisePropertyChanged();
            }
        }

        /// <inheritdoc />
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public TypeSafeId<MreSpectrumProperty> Id => new TypeSafeId<MreSpectrumProperty>(this);

        /// <summary>
        /// Entity framework.  You shouldn't need to use this.
        /// </summary>
        public MreSpectrumProperty()
        {
        }

        /// <inheritdoc />
        public MreSpectrumProperty(PropertyDescriptor propertyDescriptor) : base(propertyDescriptor)
        {
        }

        /// <inheritdoc />
        public override void ValidateParent()
        {
            // A changed spectrum property can change the owning spectrum's validity, so that
            // spectrum is revalidated when attached.
            if (this.Spectrum != null)
            {
                this.Spectrum.Validate();
            }
        }
    }
}
