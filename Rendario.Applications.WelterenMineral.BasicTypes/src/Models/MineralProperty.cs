using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// This is the child table of the mineral table (no concept of a MineralProperty is necessary in this class)
    /// </summary>
    [Table("MineralProperty")]
    public class MineralProperty : MreProperty
    {
        /// <inheritdoc />
        public MineralProperty()
        {
        }

        /// <inheritdoc />
        public MineralProperty(PropertyDescriptor propertyDescriptor) : base(propertyDescriptor)
        {
        }

        private Mineral _mineral;

        /// <summary>
        /// Gets or sets the mineral.
        /// </summary>
        /// <value>
        /// The mineral.
        /// </value>
        [ForeignKey("MineralId")]
        public virtual Mineral Mineral
        {
            get => _mineral;
            set
            {
                // Equals compares by reference unless Mineral overrides it.
                if (Equals(_mineral, value)) { return; }
                _mineral = value;
                RaisePropertyChanged();
            }
        }

        private Guid _mineralId;

        /// <summary>
        /// Gets or sets the mineral identifier.
        /// </summary>
        /// <value>
        /// The mineral identifier.
        /// </value>
        [Column("Mineral_Id")]
        public virtual Guid MineralId
        {
            get => _mineralId;
            // The setter is protected so the key follows the Mineral navigation instead of being
            // assigned by callers.
            protected set
            {
                if (EqualityComparer<Guid>.Default.Equals(_mineralId, value)) { return; }
                _mineralId = value;
                RaisePropertyChanged();
            }
        }

        /// <inheritdoc />
        public override void ValidateParent()
        {
            // A changed property can affect the validity of the owning mineral, so the mineral is
            // revalidated when attached.
            if (this.Mineral != null)
            {
                this.Mineral.Validate();
            }
        }
    }
}
