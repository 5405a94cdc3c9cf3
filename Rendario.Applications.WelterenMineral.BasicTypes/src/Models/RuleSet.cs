/*
 * Links one recipe to one mineral and carries the settings for that mineral within the recipe:
 * whether it counts as a trace mineral, and the long-acquisition options with a minimum photon
 * count. Each link has both a navigation property and a Guid foreign key. The constructor sets
 * only the navigation objects, while Create also fills in the ids. Validation runs through
 * attributes: MineralValidation reports a subset of the mineral's own errors and warnings, and
 * ValidateParent re-validates the owning recipe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <exclude />
    [Table("RuleSet")]
    public class RuleSet : DataModelValidationBase
    {
        private bool traceMineral;
        private Guid recipeId;
        private Recipe recipe;
        private Guid mineralId;
        private Mineral mineral;

        [Obsolete]
        public RuleSet()
        {
        }

        /// <summary>
        /// TraceMineral is copied from the mineral here, so later changes to the mineral's flag do
        /// not reach this rule set. A null mineral throws when its flag is read.
        /// </summary>
        public RuleSet(Recipe recipe, Mineral mineral)
        {
            Recipe = recipe;
            Mineral = mineral;
            TraceMineral = mineral.TraceMineral;
        }

        /// <summary>
        /// The object initializer runs after the constructor and can use the protected id setters
        /// because it is inside this class.
        /// </summary>
        public static RuleSet Create(Recipe recipe, Mineral mineral)
        {
            return new RuleSet(recipe, mineral)
            {
                MineralId = mineral.Guid,
                RecipeId = recipe.Guid
            };
        }

        public override string ToString()
        {
            // Reads Mineral.Name, so it throws when Mineral is null.
            return $"RuleSet: Mineral {Mineral.Name} : {(TraceMineral ? "Trace" : "Not Trace")}";
        }

        public virtual bool TraceMineral
        {
            get { return traceMineral; }
            set
            {
                if (traceMineral == value) return;
                traceMineral = value;
                RaisePropertyChanged(nameof(TraceMineral));
            }
        }

        [Column("Recipe_Id")]
        public virtual Guid RecipeId
        {
            get => recipeId;
            protected set
            {
                if (recipeId == value) return;
                recipeId = value;
                RaisePropertyChanged(nameof(RecipeId));
            }
        }

        [Required, ForeignKey("RecipeId")]
        public virtual Recipe Recipe
        {
            get => recipe;
            protected set
            {
                if (Equals(recipe, value)) return;
                recipe = value;
                RaisePropertyChanged(nameof(Recipe));
            }
        }

        [Column("Mineral_Id")]
        public virtual Guid MineralId
        {
            get => mineralId;
            protected set
            {
                if (mineralId == value) return;
                mineralId = value;
                RaisePropertyChanged(nameof(MineralId));
            }
        }

        [Required, ForeignKey("MineralId"), CustomValidation(typeof(RuleSet), "MineralValidation")]
        public virtual Mineral Mineral
        {
            get => mineral;
            protected set
            {
                if (Equals(mineral, value)) return;
                mineral = value;
                RaisePropertyChanged(nameof(Mineral));
            }
        }

        [Column("LongAcquisition")]
        public virtual bool LongAcquisition
        {
            get => longAcquisition;
            set
            {
                if (longAcquisition == value) return;
                longAcquisition = value;
                RaisePropertyChanged(nameof(LongAcquisition));
            }
        }

        private bool longAcquisition;

        [Column("LongAcquisitionMinimumPhotons"), LongAcquisitionValidation]
        public virtual int? LongAcquisitionMinimumPhotons
        {
            get => longAcquisitionMinimumPhotons;
            set
            {
                if (longAcquisitionMinimumPhotons == value) return;
                longAcquisitionMinimumPhotons = value;
                RaisePropertyChanged(nameof(LongAcquisitionMinimumPhotons));
            }
        }
        private int? longAcquisitionMinimumPhotons;

        /// <summary>
        /// Returns a new list, so adding to or removing from it does not change the mineral.
        /// </summary>
        public List<SolidSolution> GetSolidSolutionsList() => Mineral.ListSolidSolutions.ToList();

        [Obsolete]
        public void SetMineral(Mineral mineral)
        {
            Mineral = mineral;
        }

        /// <summary>
        /// Skipped while either link is missing, since the recipe's rules need both sides.
        /// </summary>
        public override void ValidateParent()
        {
            if ((Recipe != null) && (Mineral != null))
                Recipe.Validate();
        }

        /// <summary>
        /// Keeps errors on the mineral's component list, plus warnings from mineral properties
        /// whose descriptor is custom. Any other message is ignored, and Success is returned when
        /// none remain.
        /// </summary>
        public static ValidationResult MineralValidation(Mineral mineral, ValidationContext context)
        {
            var validations = mineral.GetErrorsAndWarnings()
                .Where(x => (x.PropertyName == nameof(Mineral.ListComponents)) || (x.ValidationObject is MineralProperty && (x.Type == MessageType.Warning) && ((MineralProperty)x.ValidationObject).PropertyDescriptor.IsCustom)).ToList();
            if (!validations.Any())
                return ValidationResult.Success;
            return new AggregateValidationResult(validations);
        }

        /// <summary>
        /// Null and any value of 0 or more pass. A negative count fails, with the error attached to
        /// the member being validated.
        /// </summary>
        public static ValidationResult LongAcquistonMinPhotonValidation(int? longAcquisitionMinimumPhotons, ValidationContext context)
        {
            if (longAcquisitionMinimumPhotons.HasValue && longAcquisitionMinimumPhotons < 0)
                return new ValidationResult($"Minimum photon count for mineral {((RuleSet)context.ObjectInstance).Mineral.Name} must be > 0", new List<string> { context.MemberName });
            return ValidationResult.Success;
        }
    }
}
