/*
 * Records that one grain is associated with another over a length, holding both the associated
 * Grain object and its Id so the ForeignKey attribute can tie the key column to the navigation
 * property. AssociationBugDetected reports a grain associated with itself.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class GrainAssociation
    {
        public GrainAssociation(Guid grainId, Grain associatedGrain, double associationLengthMicrons)
        {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            GrainId = grainId;
            AssociatedGrain = associatedGrain;
            // The key column is copied from the object so the two always agree after construction;
            // a null associatedGrain throws on this line.
            AssociatedGrainId = associatedGrain.Id;
            AssociationLength = associationLengthMicrons;
        }

        [Obsolete]
        protected GrainAssociation() { }

        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid GrainId { get; protected set; }

        public virtual Guid AssociatedGrainId { get; protected set; }

        [ForeignKey("AssociatedGrainId")]
        public virtual Grain AssociatedGrain { get; protected set; }

        public virtual double AssociationLength { get; protected set; }

        [NotMapped]
        public bool AssociationBugDetected {
            // True when both ids are equal, meaning the grain is linked to itself; not mapped, so
            // it is computed on every read.
            get { return GrainId == AssociatedGrainId; }
        }
    }
}
