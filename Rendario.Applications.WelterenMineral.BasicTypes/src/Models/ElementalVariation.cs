namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel.DataAnnotations;
  using System.ComponentModel.DataAnnotations.Schema;
  using System.Linq;
  using Rendario.Applications.WelterenMineral.Utils;
  using CommonServiceLocator;
  using Utils.QSUtils;
  using ValidationMessage = Utils.ValidationMessage;

  /// <summary>
  /// An ElementalVariation represents a change in relative quantity of the presence of an element of interest
  /// from a mineral species.
  /// </summary>
  /// <remarks>This class has a behaviour strangely close to the one of a SolidSolution.
  /// However, we do not want to mix up the 2 concepts and thus created a new class for variations:
  /// SolidSolution models the mathematical model of a solid solution,
  /// while ElementalVariation models the behavior of one element from a MineralComponent.</remarks>
  [Table("ElementalVariation")]
  public class ElementalVariation : DataModelValidationBase
  {
    private string elementSymbol;
    private float? minPercentage;
    private float? maxPercentage;
    private MineralComponent mineralComponent;
    private Guid mineralComponentId;

    /// <summary>
    /// Initializes a new instance of the <see cref="ElementalVariation"/> class.
    /// </summary>
    public ElementalVariation()
    {
    }

    /// <summary>
    /// Gets or sets the element symbol.
    /// </summary>
    /// <remarks>This member is used for LINQ to SQL.</remarks>
    [Required(ErrorMessage = "Element is required")]
    public string ElementSymbol
    {
      get
      {
        return this.elementSymbol;
      }

      set
      {
        if (string.Equals(this.elementSymbol, value, StringComparison.Ordinal))
        {
          return;
        }

        this.elementSymbol = value;
        this.RaisePropertyChanged("ElementSymbol");
      }
    }

    /// <summary>
    /// Gets or sets the element symbol type safe.
    /// </summary>
    [NotMapped]
    public ElementSymbol ElementSymbolTypeSafe
    {
      get
      {
        // Built from the raw string on every read, so it always reflects ElementSymbol.
        return BasicTypes.ElementSymbol.Create(this);
      }

      set
      {
        if (this.ElementSymbolTypeSafe == value)
        {
          return;
        }

        // Goes through the string setter, which raises its own ElementSymbol notification before
        // this one.
        this.ElementSymbol = value.AsString;
        this.RaisePropertyChanged("ElementSymbolTypeSafe");
      }
    }

    /// <summary>
    /// Gets or sets the minimum percentage by weight of this element as substituent.
    /// </summary>
    /// <remarks>If the percentage range goes from 0% to 100%, then the element is not really a variation.</remarks>
    [CustomValidation(typeof(ElementalVariation), "PercentageValidation")]
    public float? MinPercentage
    {
      get
      {
        return this.minPercentage;
      }

      set
      {
        // Nullable.Equals treats two nulls as equal and a null and a value as different.
        if (Nullable.Equals(this.minPercentage, value))
        {
          return;
        }

        this.minPercentage = value;
        this.RaisePropertyChanged("MinPercentage");
      }
    }

    /// <summary>
    /// Gets or sets the maximum percentage by weight of this element as substituent.
    /// </summary>
    /// <remarks>If the percentage range goes from 0% to 100%, then the element is not really a variation.</remarks>
    [CustomValidation(typeof(ElementalVariation), "PercentageValidation")]
    public float? MaxPercentage
    {
      get
      {
        return this.maxPercentage;
      }

      set
      {
        if (Nullable.Equals(this.maxPercentage, value))
        {
          return;
        }

        this.maxPercentage = value;
        this.RaisePropertyChanged("MaxPercentage");
      }
    }

    /// <summary>
    /// Gets or sets the mineral component where this variation is observed.
    /// </summary>
    /// <remarks>This property is a navigation property.
    /// It is not used as actual instance of MineralComponent, but only to get and update the foreign key.</remarks>
    [ForeignKey("MineralComponentId")]
    public virtual MineralComponent MineralComponent
    {
      get
      {
        return this.mineralComponent;
      }

      set
      {
        if (Equals(this.mineralComponent, value))
        {
          return;
        }

        this.mineralComponent = value;
        this.RaisePropertyChanged("MineralComponent");
      }
    }

    /// <summary>
    /// Gets or sets the mineral component Id.
    /// </summary>
    /// <remarks>This is a foreign to property MineralComponent.</remarks>
    [Column("MineralComponent_Id")]
    public virtual Guid MineralComponentId
    {
      get
      {
        return this.mineralComponentId;
      }

      set
      {
        if (EqualityComparer<Guid>.Default.Equals(this.mineralComponentId, value))
        {
          return;
        }

        this.mineralComponentId = value;
        this.RaisePropertyChanged("MineralComponentId");
      }
    }

    /// <summary>
    /// Validates the percentage.
    /// </summary>
    /// <param name="currentPercentage">The percentage.</param>
    /// <param name="context">The context.</param>
    /// <returns>A validation result if error, success otherwise.</returns>
    public static ValidationResult PercentageValidation(float? currentPercentage, ValidationContext context)
    {
      // The cast assumes this validator is attached only to ElementalVariation members.
      var instance = (ElementalVariation)context.ObjectInstance;
      // Without a parent mineral and a symbol there is no composition to measure against, so
      // validation passes rather than failing.
      if (instance.MineralComponent == null ||
          instance.MineralComponent.Mineral == null ||
          instance.ElementSymbol == null)
      {
        return ValidationResult.Success;
      }

      // The upper bound depends on which property is being validated.
      var allowedMaximum = instance.GetRangeMaximumAllowed(context.MemberName);

      var errorMessages = new List<ValidationMessage>();
      var propertyLabelName = context.MemberName == "MinPercentage"
                                     ? "Minimum percentage"
                                     : "Maximum percentage";

      // A null percentage is an error, not a skip, once the parent mineral is known.
      if (!currentPercentage.HasValue)
      {
        errorMessages.Add(new ValidationMessage(MessageType.Error, instance, context.MemberName, string.Format("Substitution {0} is invalid: {1} is required", instance.ElementSymbol, propertyLabelName)));
      }
      else
      {
        if (currentPercentage < 0 || currentPercentage > allowedMaximum)
        {
          errorMessages.Add(new ValidationMessage(
            MessageType.Error,
            instance,
            context.MemberName,
            string.Format(
              "Substitution {0} is invalid: The value for {1} is expected to be between 0 and {2}",
              instance.ElementSymbol,
              propertyLabelName,
              allowedMaximum.ToString())));
        }

        // Lifted comparison on nullables: if either bound is null this is false, so the order
        // check only runs when both are set.
        if (instance.MaxPercentage < instance.MinPercentage)
        {
          errorMessages.Add(new ValidationMessage(MessageType.Error, instance, context.MemberName, string.Format("Substitution {0} is invalid: The value for minimum percentage should be less than the maximum", instance.ElementSymbol)));
        }
      }

      if (errorMessages.Any())
      {
        // All failures for the member are returned together rather than stopping at the first.
        return new Models.Validation.AggregateValidationResult(errorMessages);
      }

      return ValidationResult.Success;
    }

    private float GetRangeMaximumAllowed(string propertyName)
    {
      // Any member name other than the two percentages yields a limit of 0.
      var maxValue = 0f;

      if (propertyName == "MinPercentage")
      {
        // The minimum may lie anywhere up to 100.
        maxValue = 100;
      }
      else if (propertyName == "MaxPercentage")
      {
        var element = QSPeriodicTable.GetElement(this.ElementSymbol);
        var substElement = QSPeriodicTable.GetElement(this.MineralComponent.ElementSymbol);

        float coef = 0;

        // coef sums weight percent divided by atomic weight, giving relative molar amounts of all
        // components; components without a percentage are left out.
        foreach (var cpt in this.MineralComponent.Mineral.ListComponents)
        {
          var cpx = QSPeriodicTable.GetElement(cpt.ElementSymbol);
          if (cpt.Percentage != null)
          {
            coef += (float)cpt.Percentage / (float)cpx.AtomicWeight;
          }
        }

        // Molar share of the substituted component. A null percentage counts as 0; if no component
        // has a percentage, coef is 0 and this divides by zero.
        var fromPercentage = (this.MineralComponent.Percentage ?? 0) / (float)substElement.AtomicWeight / coef;

        var max = 0f;

        // SingleOrDefault throws if the mineral lists the element more than once.
        var elementComponent = this.MineralComponent.Mineral.ListComponents.SingleOrDefault(cpt => cpt.ElementSymbol == this.ElementSymbol);
        if (elementComponent != null)
        {
          max = (elementComponent.Percentage ?? 0) / (float)element.AtomicWeight / coef;
        }

        // Weight the element would carry if it fully replaced the substituted component on top of
        // its own existing amount.
        var totalComponentWeight = (fromPercentage + max) * (float)element.AtomicWeight;
        var totalWeight = totalComponentWeight;
        // The substituted component and the element's own component are excluded, since their
        // weight is already in totalComponentWeight.
        foreach (var cpt in this.MineralComponent.Mineral.ListComponents.ToList().Except(new[] { this.MineralComponent, elementComponent }))
        {
          var rtElement = QSPeriodicTable.GetElement(cpt.ElementSymbol);
          if (cpt.Percentage != null)
          {
            totalWeight += (float)cpt.Percentage / (float)coef;
          }
        }

        // Converted to a percent. Example: if totalComponentWeight is 30 and the other components
        // add 70, the limit is 30 / 100 × 100 = 30.
        maxValue = (totalComponentWeight / totalWeight) * 100;
      }

      return maxValue;
    }

    /// <summary>
    /// Validates the parent.
    /// </summary>
    /// <remarks>Used to avoid infinite recursions when calling ElementalVariation.Validate.</remarks>
    public override void ValidateParent()
    {
      // Validates the owning component instead of itself; a variation without a parent does
      // nothing.
      if (this.MineralComponent != null)
      {
        this.MineralComponent.Validate();
      }
    }
  }
}
