/*
 * Report row holding an association total between two minerals within one region of interest, each
 * mineral tagged with its own MineralAssociationRecordType. Every property keeps a backing field
 * and a setter that returns early when the value is unchanged and otherwise calls
 * RaisePropertyChanged, so notifications follow only real changes. Both mineral ids are nullable
 * foreign keys, so either side may be empty. RegionOfInterest exposes an unmapped list of this
 * type.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations.Schema;
    using Rendario.Applications.WelterenMineral.BasicTypes.Annotations;
    using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

    public class MineralAssociationRecord : DataModelValidationBase
    {
        private Guid _regionOfInterestId;
        private Guid? _mineral1Id;
        private Guid? _mineral2Id;
        private Mineral _mineral1;
        private Mineral _mineral2;
        private MineralAssociationRecordType _mineral1Type;
        private MineralAssociationRecordType _mineral2Type;
        private RegionOfInterest _regionOfInterest;
        private double _associationTotal;

        public MineralAssociationRecord(
            SolidSolutionCompositionalRangeId mineral1Id,
            MineralAssociationRecordType mineral1Type,
            SolidSolutionCompositionalRangeId mineral2Id,
            MineralAssociationRecordType mineral2Type,
            Guid regionOfInterestId,
            double associationTotal)
        {   
        }

        /// <summary>
        /// For serialization only
        /// </summary>
        protected MineralAssociationRecord()
        {
        }

        [Column("RegionOfInterestId")]
        public virtual Guid RegionOfInterestId
        {
            get => _regionOfInterestId;
            protected set
            {
                // Guids are compared through the default comparer; assigning the same id again
                // raises no notification.
                if (EqualityComparer<Guid>.Default.Equals(_regionOfInterestId, value))
                {
                    return;
                }

                _regionOfInterestId = value;
                RaisePropertyChanged();
            }
        }

        [ForeignKey(nameof(RegionOfInterestId))]
        [AllowedNull]
        public virtual RegionOfInterest RegionOfInterest
        {
            get => _regionOfInterest;
            protected set
            {
                // Static object.Equals treats two nulls as equal and otherwise uses the entity's
                // own Equals. Reassigning the same instance therefore raises nothing.
                if (Equals(_regionOfInterest, value))
                {
                    return;
                }

                _regionOfInterest = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Foreign key for Mineral1, stored in column Mineral1Id; null when the record has no first
        /// mineral.
        /// </summary>
        [Column("Mineral1Id")]
        public virtual Guid? Mineral1Id
        {
            get => _mineral1Id;
            protected set
            {
                // Lifted nullable comparison: null equals null and never equals a value, so
                // clearing a set id notifies.
                if (_mineral1Id == value)
                {
                    return;
                }

                _mineral1Id = value;
                RaisePropertyChanged();
            }
        }

        [ForeignKey(nameof(Mineral1Id))]
        [AllowedNull]
        public virtual Mineral Mineral1
        {
            get => _mineral1;
            protected set
            {
                // Same null-aware comparison as for RegionOfInterest.
                if (Equals(_mineral1, value))
                {
                    return;
                }

                _mineral1 = value;
                RaisePropertyChanged();
            }
        }

        public virtual MineralAssociationRecordType Mineral1Type
        {
            get => _mineral1Type;
            protected set
            {
                // Enum values are compared by their underlying value.
                if (_mineral1Type == value)
                {
                    return;
                }

                _mineral1Type = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Foreign key for Mineral2, stored in column Mineral2Id; null when the record has no
        /// second mineral.
        /// </summary>
        [Column("Mineral2Id")]
        public virtual Guid? Mineral2Id
        {
            get => _mineral2Id;
            protected set
            {
                // Same lifted nullable comparison as Mineral1Id.
                if (_mineral2Id == value)
                {
                    return;
                }

                _mineral2Id = value;
                RaisePropertyChanged();
            }
        }

        [ForeignKey(nameof(Mineral2Id))]
        [AllowedNull]
        public virtual Mineral Mineral2
        {
            get => _mineral2;
            protected set
            {
                // Same null-aware comparison as Mineral1.
                if (Equals(_mineral2, value))
                {
                    return;
                }

                _mineral2 = value;
                RaisePropertyChanged();
            }
        }

        public virtual MineralAssociationRecordType Mineral2Type
        {
            get => _mineral2Type;
            protected set
            {
                if (_mineral2Type == value)
                {
                    return;
                }

                _mineral2Type = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// This is the only property here with a public setter, so the total can be changed after
        /// the record exists.
        /// </summary>
        public virtual double AssociationTotal
        {
            get => _associationTotal;
            set
            {
                // Exact double comparison; assigning NaN always counts as a change.
                if (_associationTotal == value)
                {
                    return;
                }

                _associationTotal = value;
                RaisePropertyChanged();
            }
        }
    }
}
