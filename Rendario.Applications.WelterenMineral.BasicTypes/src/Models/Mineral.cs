namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.ComponentModel.DataAnnotations;
  using System.ComponentModel.DataAnnotations.Schema;
  using System.Linq;
  using Rendario.Applications.WelterenMineral.Utils;
  using JetBrains.Annotations;
  using CommonServiceLocator;
  using Utils.Collections;
  using ValidationMessage = Utils.ValidationMessage;

  /// <summary>
  /// Database class Mineral
  /// </summary>
  [Table("Mineral")]
  public class Mineral : DataModelValidationBase, MineralId.IIdSource
  {
    /// <summary>
    /// List of properties defining this mineral
    /// </summary>
    private ObservableCollection<MineralProperty> properties;

    /// <summary>
    /// List of components defining this mineral
    /// </summary>
    private ObservableCollection<MineralComponent> components;

    /// <summary>
    /// List of solid solutions this mineral is part of
    /// </summary>
    private ObservableCollection<SolidSolution> solutions;

    /// <summary>
    /// List of Dana categories this mineral belongs to
    /// </summary>
    private List<Category> categories;

    /// <summary>
    /// List of reference spectrum for this mineral
    /// </summary>
    private List<MineralReferenceSpectrum> spectrum;

    /// <summary>
    /// List of rule sets pertaining to this mineral, modeling some for it
    /// </summary>
    private ObservableCollection<RuleSet> ruleSets;

    /// <summary>
    /// Gets the proper Id of this object instance
    /// </summary>
    public MineralId Id
    {
      // A new id wrapper is made on each read.
      get { return new MineralId(this); }
    }

    private bool traceMineral;

    private bool longAcquisition;

    private int position;

    /// <summary>
    /// Initializes a new instance of the <see cref="Mineral"/> class.
    /// </summary>
    public Mineral()
    {
      // Every collection is set here so the validation and computed members can enumerate them
      // without null checks.
      this.ListProperties = new ObservableCollection<MineralProperty>();
      this.ListComponents = new ObservableCollection<MineralComponent>();
      this.ListSolidSolutions = new ObservableCollection<SolidSolution>();
      this.ListCategories = new List<Category>();
      this.ListSpectrum = new List<MineralReferenceSpectrum>();
      this.ListRuleSets = new ObservableCollection<RuleSet>();
    }

    /// <summary>
    /// Gets or sets the property list.
    /// </summary>
    /// <value>The set of properties describing this mineral, as defined by user.</value>
    public virtual ObservableCollection<MineralProperty> ListProperties
    {
      get
      {
        return this.properties;
      }

      set
      {
        if (Equals(this.properties, value))
        {
          return;
        }

        this.properties = value;
        // HasErrors aggregates errors from this list, so bindings on it are refreshed when the
        // list is replaced.
        this.RaisePropertyChanged("HasErrors");

        this.RaisePropertyChanged("ListProperties");
      }
    }

    /// <summary>
    /// Gets or sets the chemical formula of this object.
    /// </summary>
    [CustomValidation(typeof(Mineral), "ComponentsValidation")]
    public virtual ObservableCollection<MineralComponent> ListComponents
    {
      get
      {
        return this.components;
      }

      set
      {
        if (Equals(this.components, value))
        {
          return;
        }

        this.components = value;
        // The component list feeds both HasErrors and ComponentsValidation, so replacing it raises
        // HasErrors too.
        this.RaisePropertyChanged("HasErrors");

        this.RaisePropertyChanged("ListComponents");
      }
    }

    /// <summary>
    /// Gets the list of solid solution in which this mineral participates to.
    /// </summary>
    public virtual ObservableCollection<SolidSolution> ListSolidSolutions
    {
      get
      {
        return this.solutions;
      }

      set
      {
        if (Equals(this.solutions, value))
        {
          return;
        }

        this.solutions = value;
        this.RaisePropertyChanged("ListSolidSolutions");
      }
    }

    /// <summary>
    /// Gets or sets the list of categories this mineral belongs to
    /// </summary>
    /// <value>The collection of Dana categories.</value>
    public virtual List<Category> ListCategories
    {
      get
      {
        return this.categories;
      }

      set
      {
        if (Equals(this.categories, value))
        {
          return;
        }

        // Name and the Dana category properties are all derived from this list, so each is
        // notified when it is replaced.
        this.categories = value;
        this.RaisePropertyChanged("DanaVarietyCategory");
        this.RaisePropertyChanged("Name");
        this.RaisePropertyChanged("DanaMineralCategory");
        this.RaisePropertyChanged("DanaGroupCategory");
        this.RaisePropertyChanged("DanaClassCategory");

        this.RaisePropertyChanged("ListCategories");
      }
    }

    /// <summary>
    /// Gets or sets the list of reference spectrum comparable to this mineral.
    /// </summary>
    /// <value>The collection of spectrum holders.</value>
    [CustomValidation(typeof(Mineral), "SpectraValidation")]
    public virtual List<MineralReferenceSpectrum> ListSpectrum
    {
      get
      {
        return this.spectrum;
      }

      set
      {
        if (Equals(this.spectrum, value))
        {
          return;
        }

        this.spectrum = value;
        this.RaisePropertyChanged("HasErrors");

        this.RaisePropertyChanged("ListSpectrum");
      }
    }

    /// <summary>
    /// Gets a list of rule sets pertaining to this mineral
    /// </summary>
    /// <remarks>The objects in the list model some things for this mineral.</remarks>
    public virtual ObservableCollection<RuleSet> ListRuleSets
    {
      get
      {
        return this.ruleSets;
      }

      // Protected, so outside code can only change the contents of the existing collection, not
      // swap it.
      protected set
      {
        if (Equals(this.ruleSets, value))
        {
          return;
        }

        this.ruleSets = value;
        this.RaisePropertyChanged("ListRuleSets");
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this mineral is a trace mineral.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this mineral is a trace mineral; otherwise, <c>false</c>.
    /// </value>
    public virtual bool TraceMineral
    {
      get
      {
        return this.traceMineral;
      }

      set
      {
        if (this.traceMineral == value)
        {
          return;
        }

        this.traceMineral = value;
        this.RaisePropertyChanged("TraceMineral");
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this mineral is a long acquisition.
    /// </summary>
    /// <seealso cref="IRuleSet.LongAcquisition"/>
    /// <value>
    ///   <c>true</c> if this mineral is a long acquisition; otherwise, <c>false</c>.
    /// </value>
    public virtual bool LongAcquisition
    {
      get
      {
        return this.longAcquisition;
      }

      set
      {
        if (this.longAcquisition == value)
        {
          return;
        }

        this.longAcquisition = value;
        this.RaisePropertyChanged("LongAcquisition");
      }
    }

    /// <summary>
    /// Gets the name of this mineral (according to Dana classification).
    /// </summary>
    public string Name
    {
      get
      {
        if (this.DanaVarietyCategory == null)
        {
          // A mineral without a Dana variety category has an empty name rather than null.
          return string.Empty;
        }

        return this.DanaVarietyCategory.Name;
      }
    }

    /// <summary>
    /// Gets the Dana variety (the most precise category) of this Mineral.
    /// </summary>
    [NotMapped]
    public Category DanaVarietyCategory
    {
      get
      {
        // SingleOrDefault throws if two categories are in the Dana classification grouping; it
        // also assumes every category has a Level and a MineralGrouping.
        return this.ListCategories.SingleOrDefault(x => x.Level.MineralGrouping.Name == "Dana classification");
      }
    }

    /// <summary>
    /// Gets the Dana mineral category of this Mineral.
    /// </summary>
    [NotMapped]
    public Category DanaMineralCategory
    {
      get
      {
        // Each higher Dana level is found by walking up the parent chain from the variety; a
        // missing link anywhere yields null.
        return this.DanaVarietyCategory?.CategoryParent ?? null;
      }
    }

    /// <summary>
    /// Gets the Dana group category of this Mineral.
    /// </summary>
    [NotMapped]
    public Category DanaGroupCategory
    {
      get
      {
        return this.DanaVarietyCategory?.CategoryParent?.CategoryParent ?? null;
      }
    }

    /// <summary>
    /// Gets the Dana class of this Mineral.
    /// </summary>
    [NotMapped]
    public Category DanaClassCategory
    {
      get
      {
        return this.DanaVarietyCategory?.CategoryParent?.CategoryParent?.CategoryParent ?? null;
      }
    }

    /// <summary>
    /// Gets or sets the position.
    /// </summary>
    public int Position
    {
      get
      {
        return this.position;
      }

      set
      {
        if (this.position == value)
        {
          return;
        }

        this.position = value;
        this.RaisePropertyChanged("Position");
      }
    }

    /// <summary>
    /// Gets a value indicating whether the current instance has errors.
    /// </summary>
    /// <value><c>true</c> if this instance has errors; otherwise, <c>false</c>.</value>
    public override bool HasErrors
    {
      get
      {
        // Errors on child properties, components and spectra also count, not just this object's
        // own validation.
        return base.HasErrors ||
               this.ListProperties.Any(x => x.HasErrors) ||
               this.ListComponents.Any(x => x.HasErrors) ||
               this.ListSpectrum.Any(x => x.HasErrors);
      }
    }

    #region public static methods

    /// <summary>
    /// Validation for the list of components of a mineral.
    /// </summary>
    /// <param name="componentsEnumerable">The components enumerable.</param>
    /// <param name="context">The context.</param>
    /// <returns>A collection of validation results</returns>
    public static ValidationResult ComponentsValidation(IEnumerable<MineralComponent> componentsEnumerable, ValidationContext context)
    {
      var componentsList = componentsEnumerable.ToList();
      var resultMessages = new List<ValidationMessage>();

      // Components without a percentage count as 0 in the total.
      double cumulativePercentage = componentsList.Sum(c => c.Percentage ?? 0.0f);
      // Accepts sums within about 2% of 100. Example: 98.5 passes, 97.5 fails.
      if (!cumulativePercentage.AlmostEquals(100, 2.01))
      {
        resultMessages.Add(new ValidationMessage(
              MessageType.Error,
              context.ObjectInstance,
              context.MemberName,
              string.Format("Mineral {0} is invalid: The Chemistry should sum up to 100% ±2% (actual sum {1})", ((Mineral)context.ObjectInstance).Name, cumulativePercentage)));
      }
      else if (!componentsList.Any(mc => mc.IsEdsFriendly()))
      {
        resultMessages.Add(new ValidationMessage(
            MessageType.Error,
            context.ObjectInstance,
            context.MemberName,
            string.Format("Mineral {0} is invalid: Composed entirely of unclassifiable elements", ((Mineral)context.ObjectInstance).Name)));
      }

      if (resultMessages.Any())
      {
        return new Models.Validation.AggregateValidationResult(resultMessages);
      }

      return ValidationResult.Success;
    }

    /// <summary>
    /// Validation for the list of spectra of a mineral.
    /// </summary>
    /// <param name="spectraList">The spectra list.</param>
    /// <param name="context">The context.</param>
    /// <returns>A collection of validation results</returns>
    public static ValidationResult SpectraValidation(IEnumerable<MineralReferenceSpectrum> spectraList, ValidationContext context)
    {
      var resultMessages = new List<ValidationMessage>();

      // A null list is accepted; any synthetic spectrum fails the whole list.
      if (spectraList != null)
      {
        if (spectraList.Any(s => s.SpectrumType == MineralReferenceSpectrum.Type.Synthetic))
        {
          resultMessages.Add(new ValidationMessage(
              MessageType.Error,
              context.ObjectInstance,
              context.MemberName,
              string.Format("Mineral {0} has synthetic spectra", ((Mineral)context.ObjectInstance).Name)));
        }
      }

      if (!resultMessages.Any())
      {
        return ValidationResult.Success;
      }

      return new Models.Validation.AggregateValidationResult(resultMessages);
    }
    #endregion public static methods

    #region public methods

    /// <summary>
    /// Return the list of components of a mineral as type safe elements.
    /// </summary>
    /// <returns>a list {element, quantity} </returns>
    public List<ElementSymbol> GetCurrentComponents()
    {
      return (from c in this.ListComponents
              select ElementSymbol.Create(c)).ToList();
    }

    /// <summary>
    /// Try to find the spectrum associated to the given system configuration
    /// </summary>
    /// <param name="systemConfiguration">system configuration</param>
    /// <param name="spectrum">spectrum found</param>
    /// <returns>true if a spectrum is found, false otherwise</returns>
    public bool TryGetSpectrum(SystemConfiguration systemConfiguration, out MineralReferenceSpectrum spectrum)
    {
      // SingleOrDefault throws if two spectra share the same system configuration.
      spectrum = this.ListSpectrum.SingleOrDefault(x => x.SystemConfig.Equals(systemConfiguration));

      return spectrum != null;
    }

    /// <summary>
    /// Return the list of systems configurations in the list of spectra
    /// </summary>
    /// <returns>List of system configuration</returns>
    public List<SystemConfiguration> GetSystemConfigurations()
    {
      return (from x in this.ListSpectrum select x.SystemConfig).ToList();
    }

    /// <summary>
    /// Add a new property to the mineral, be it an user-defined or system one
    /// </summary>
    /// <param name="propertyDescriptor">user-defined property addition</param>
    /// <param name="WithDefaultValue">boolean, to determine if the property
    /// keeps the default value (if existing)</param>
    public void AddNewProperty(PropertyDescriptor propertyDescriptor, bool WithDefaultValue)
    {
      var mineralProperty = new MineralProperty(propertyDescriptor);
      if (WithDefaultValue)
      {
        // With defaults requested the value is copied from the descriptor even when that value is
        // null.
        mineralProperty.Value = propertyDescriptor.DefaultValue;
      }
      else if (propertyDescriptor.DataType == TypeEnum.Bool)
      {
        // Without defaults, only boolean properties get a value (false); all other types keep
        // whatever the constructor set.
        mineralProperty.Value = false;
      }

      this.ListProperties.Add(mineralProperty);
    }

    /// <summary>
    /// Collects and returns the list of message
    /// </summary>
    /// <returns>a list of messages</returns>
    public override IEnumerable<ValidationMessage> GetErrorsAndWarnings()
    {
      // Messages from child components, spectra and properties are appended after this object's
      // own messages.
      return base.GetErrorsAndWarnings()
                 .Concat(this.ListComponents.SelectMany(x => x.GetErrorsAndWarnings()))
                 .Concat(this.ListSpectrum.SelectMany(x => x.GetErrorsAndWarnings()))
                 .Concat(this.ListProperties.SelectMany(x => x.GetErrorsAndWarnings()));
    }

    /// <summary>
    /// Gets the category of a given level.
    /// </summary>
    /// <param name="level">Grouping level</param>
    /// <returns>
    /// The category whose grouping level is the one given.
    /// </returns>
    public Category GetCategory(GroupingLevel level)
    {
      // Throws if any Dana level is missing, because the lambda reads Level on a null entry; it
      // also throws if no level matches or more than one does.
      return new[] { this.DanaVarietyCategory, this.DanaMineralCategory, this.DanaGroupCategory, this.DanaClassCategory }
              .Single(c => c.Level == level);
    }

    #endregion public methods

    /// <summary>
    /// Converts the value of this instance to its equivalent string representation.
    /// </summary>
    /// <returns>A string that represents the current <see cref="T:System.Object"/>.</returns>
    public override string ToString()
    {
      return string.Format("Mineral:{0} - {1}", this.Name, base.ToString());
    }
  }
}
