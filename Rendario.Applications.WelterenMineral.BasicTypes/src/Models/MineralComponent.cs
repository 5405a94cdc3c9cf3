using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Rendario.Applications.WelterenMineral.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// This is the child table of the mineral table (no concept of a MineralComponent is necessary in this class)
    /// </summary>
    [Table("MineralComponent")]
    public class MineralComponent : DataModelValidationBase
    {
        /// <summary>
        /// Creates a component with an empty list of elemental variations.
        /// </summary>
        public MineralComponent()
        {
            // The list starts empty rather than null so HasErrors and GetErrorsAndWarnings can
            // enumerate it without a null check.
            ListElementalVariations = new ObservableCollection<ElementalVariation>();
        }

        private string _elementSymbol;

        /// <summary>
        /// Gets or sets the element symbol.
        /// </summary>
        /// <value>
        /// The element symbol.
        /// </value>
        [Required(ErrorMessage = "Element is required")]
        public string ElementSymbol
        {
            get => _elementSymbol;
            set
            {
                // Ordinal comparison means a change of letter case raises a change notification.
                if (string.Equals(_elementSymbol, value, StringComparison.Ordinal)) { return; }
                _elementSymbol = value;
                // Raises change notification only on a real change, so bound views and validation
                // are not triggered by re-assigning the same symbol.
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// the element symbol object for this component
        /// </summary>
        public ElementSymbol ElementSymbolTypeSafe => Rendario.Applications.WelterenMineral.BasicTypes.ElementSymbol.Create(this);

        private float? _percentage;

        /// <summary>
        /// Gets or sets the percentage.
        /// </summary>
        /// <value>
        /// The percentage.
        /// </value>
        [CustomValidation(typeof(MineralComponent), nameof(PercentageValidation))]
        public float? Percentage
        {
            get => _percentage;
            set
            {
                // Nullable.Equals treats two nulls as equal, so clearing an already empty
                // percentage raises no notification.
                if (Nullable.Equals(_percentage, value)) { return; }
                _percentage = value;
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
            set
            {
                if (EqualityComparer<Guid>.Default.Equals(_mineralId, value)) { return; }
                _mineralId = value;
                RaisePropertyChanged();
            }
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
                if (Equals(_mineral, value)) { return; }
                _mineral = value;
                RaisePropertyChanged();
            }
        }

        private ObservableCollection<ElementalVariation> _elementalVariations;
        /// <summary>
        /// Gets the list of elemental variations for the given element.
        /// To add a variation use the <see cref="AddVariation(ElementalVariation)" /> method.
        /// </summary>
        /// <value>
        /// The list elemental variations.
        /// </value>
        public virtual ObservableCollection<ElementalVariation> ListElementalVariations
        {
            get => _elementalVariations;
            set
            {
                // Replacing the whole collection changes what HasErrors aggregates, so HasErrors
                // is announced as well as the collection itself.
                if (Equals(_elementalVariations, value)) { return; }
                _elementalVariations = value;
                // Raised before the collection's own notification so listeners reading HasErrors
                // see the new list's state.
                RaisePropertyChanged(nameof(HasErrors));
                RaisePropertyChanged();
            }
        }

        /// <inheritdoc/>
        public override bool HasErrors => base.HasErrors || ListElementalVariations.Any(x => x.HasErrors);

        /// <summary>
        /// Adds a variation to the list of elemental variations of this component.
        /// </summary>
        /// <param name="variation">The variation to add.</param>
        public void AddVariation(ElementalVariation variation)
        {
            // ListElementalVariations is settable, so this adds to whichever collection is current
            // at the time of the call.
            ListElementalVariations.Add(variation);
        }

        /// <summary>
        /// A Validation Result that checks that a percentage is set and lies between 0 and 100.
        /// </summary>
        /// <param name="currentPercentage"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static ValidationResult PercentageValidation(float? currentPercentage, ValidationContext context)
        {
            var mineralComponent = (MineralComponent)context.ObjectInstance;

            // A component not yet attached to a mineral or without an element is not judged,
            // because the message needs the element and the check only matters once the component
            // belongs to a mineral.
            if (mineralComponent.Mineral == null || mineralComponent.ElementSymbol == null)
            {
                return ValidationResult.Success;
            }

            var messages = new List<ValidationMessage>();

            // Null is reported separately from out of range; both ends are inclusive, so 0 and 100
            // are accepted while 100.5 or -0.1 are rejected.
            if (currentPercentage == null)
            {
                messages.Add(new ValidationMessage(
                    MessageType.Error,
                    mineralComponent,
                    context.MemberName,
                    $"Component {mineralComponent.ElementSymbol} is invalid: a percentage value is required"));
            }
            else if (currentPercentage < 0 || currentPercentage > 100)
            {
                messages.Add(new ValidationMessage(MessageType.Error, mineralComponent, context.MemberName, $"Component {mineralComponent.ElementSymbol} is invalid: the percentage value is expected to be between 0 and 100"));
            }

            if (messages.Any())
            {
                // An aggregate result is returned so callers can read the individual typed
                // messages rather than a single string.
                return new AggregateValidationResult(messages);
            }

            return ValidationResult.Success;
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationMessage> GetErrorsAndWarnings()
        {
            // Errors of the nested variations are appended after this component's own messages.
            return base.GetErrorsAndWarnings()
                .Concat(ListElementalVariations.SelectMany(x => x.GetErrorsAndWarnings()));
        }

        /// <inheritdoc />
        public override void ValidateParent()
        {
            // A change here can make the parent mineral invalid, so the mineral is revalidated; a
            // detached component does nothing.
            if (this.Mineral != null)
            {
                this.Mineral.Validate();
            }
        }
    }
}
