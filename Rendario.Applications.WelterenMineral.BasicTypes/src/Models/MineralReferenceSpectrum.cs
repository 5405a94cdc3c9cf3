/*
 * A reference spectrum tied to one mineral and stored in the MineralReferenceSpectra table, on top
 * of the channel data handled by XRaySpectrum. It adds a spectrum type that only the constructor
 * sets and that is not persisted, a Mineral navigation property keyed by MineralId, and a list of
 * custom properties. Validation is widened to include the custom properties' errors and warnings,
 * and each validated change is passed up to the linked mineral through ValidateParent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("MineralReferenceSpectra")]
    public class MineralReferenceSpectrum : XRaySpectrum
    {
        public MineralReferenceSpectrum(
            SystemConfiguration systemConfig, double energyPerChannelKeV, int zeroPeakChannelOffset, 
            IReadOnlyList<long> channelCounts, double? mnFwhmKv, Type spectrumType = Type.Measured)
            : base(systemConfig, energyPerChannelKeV, zeroPeakChannelOffset, channelCounts)
        {
            MnFWHMKv = mnFwhmKv;
            SpectrumType = spectrumType;
            // The named constructor always starts with an empty list; the parameterless one leaves
            // it null.
            CustomProperties = new List<MreSpectrumProperty>();
        }
        public override string ToString()
        {
            var hasValue = Mineral != null;
            // With no mineral linked the name part is empty, e.g. "MineralSpectra:  - 2048" for
            // 2048 channels.
            return $"MineralSpectra: {(hasValue ? Mineral.Name : string.Empty)} - {ChannelCounts.Count}";
        }

        public enum Type
        {
            Measured,
            Synthetic
        }
        private Type _spectrumType;

        /// <summary>
        /// This indicates whether the spectrum was measured or whether it is a synthetic spectrum.
        /// At this time the only synthetic spectra would be the Bulk Spectra.
        /// </summary>
        [NotMapped]
        public Type SpectrumType
        {
            // Not persisted, so an instance built by the parameterless constructor reads Measured,
            // the enum's zero value; the private setter leaves the constructor as the only place
            // that sets it.
            get { return _spectrumType;}
            private set

            {
                if (_spectrumType == value)
                {
                    return;
                }
                _spectrumType = value;
                RaisePropertyChanged("SpectrumType");
            }
        }

        private Mineral _mineral;
        
        [ForeignKey("MineralId")]
        public virtual Mineral Mineral
        {
            get
            {
                return _mineral;
            }
            set
            {
                if (Equals(_mineral, value))
                {
                    return;
                }
                _mineral = value;
                RaisePropertyChanged("Mineral");
            }
        }
        
        private Guid _mineralId;

        [Column("Mineral_Id")]
        public virtual Guid MineralId
        {
            get
            {
                return _mineralId;
            }
            set
            {
                if (_mineralId.Equals(value))
                {
                    return;
                }
                _mineralId = value;
                RaisePropertyChanged("MineralId");
            }
        }
        
        private List<MreSpectrumProperty> _customProperties;

        public virtual List<MreSpectrumProperty> CustomProperties
        {
            get
            {
                return _customProperties;
            }
            set
            {
                if (Equals(_customProperties, value))
                {
                    return;
                }
                _customProperties = value;
                // HasErrors depends on this list, so its listeners are told before
                // CustomProperties itself.
                RaisePropertyChanged("HasErrors");
                RaisePropertyChanged("CustomProperties");
            }
        }

        public override IEnumerable<ValidationMessage> GetErrorsAndWarnings()
        {
            // A null list, as left by the parameterless constructor, yields only the base messages
            // instead of throwing.
            if (CustomProperties == null) return base.GetErrorsAndWarnings();

            return base.GetErrorsAndWarnings().Concat(CustomProperties.SelectMany(x => x.GetErrorsAndWarnings()));
        }

        public override bool HasErrors
        {
            get
            {
                // True if this spectrum has its own errors, otherwise if any custom property
                // reports errors; a null list counts as none.
                if (!base.HasErrors)
                {
                    if (CustomProperties != null)
                        return CustomProperties.Any(x => x.HasErrors);
                    return false;
                }
                return true;
            }
        }

        public override void ValidateParent()
        {
            // Runs after validation in the base's Validate, and in RaisePropertyChanged when the
            // validator is in use, so such a change here calls Validate on the linked Mineral;
            // with no mineral nothing happens.
            if (Mineral != null)
                Mineral.Validate();
        }

        [Obsolete]
        public MineralReferenceSpectrum()
        {
            
        }
    }
}
