namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel.DataAnnotations.Schema;
  using System.Diagnostics;
  using System.Linq;
  using JetBrains.Annotations;
  using Utils.Collections;

  /// <summary>
  /// Class containing the definition of a solid solution.
  /// </summary>
  [Table("SolidSolution")]
  [DebuggerDisplay("Name: {Name}")]
  public class SolidSolution : DataModelBase, ISolidSolution
  {
    private string name;

    private List<Mineral> endMembers;

    private Category category;

    private bool series; // Identify if it's a structure or a solid solution

    /// <summary>
    /// Initializes a new instance of the <see cref="SolidSolution"/> class.
    /// </summary>
    [Obsolete]
    public SolidSolution()
    {
      // The list is never null after construction, which the computed members below rely on.
      this.ListEndMembers = new List<Mineral>();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SolidSolution"/> class.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="danaGroup">The Dana group.</param>
    [UsedImplicitly]
    public SolidSolution(string name, Category danaGroup)
      : this()
    {
      // Only the Dana group is checked; a null name is accepted and stored.
      if (danaGroup == null)
      {
        throw new ArgumentNullException("danaGroup", "Dana Group must be specified.");
      }

      this.Name = name;
      this.Category = danaGroup;
      // A solid solution built through this constructor is always marked as a series.
      this.Series = true;
    }

    #region Properties

    #region Database

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    /// <value>The name.</value>
    public virtual string Name
    {
      get
      {
        return this.name;
      }

      set
      {
        // Ordinal comparison means a change of case alone still counts as a new name and raises a
        // notification.
        if (string.Equals(this.name, value, StringComparison.Ordinal))
        {
          return;
        }

        this.name = value;
        this.OnPropertyChanged("Name");
      }
    }

    /// <summary>
    /// Gets the name type safe.
    /// </summary>
    public SolidSolutionName NameTypeSafe
    {
      get
      {
        return new SolidSolutionName(this);
      }
    }

    /// <summary>
    /// Get/Set the list of endmembers composing this solid solution (max 2, or 1 for spinels)
    /// </summary>
    public virtual List<Mineral> ListEndMembers
    {
      get
      {
        return this.endMembers;
      }

      set
      {
        // Equals here compares list references, so mutating the same list in place raises no
        // notification.
        if (Equals(this.endMembers, value))
        {
          return;
        }

        // EndMembers and TraceMineral are computed from this list, so listeners are told that they
        // changed as well.
        this.endMembers = value;
        this.OnPropertyChanged("EndMembers");
        this.OnPropertyChanged("TraceMineral");
        this.OnPropertyChanged("ListEndMembers");
      }
    }

    #endregion Database

    #region "not mapped"

    /// <summary>
    /// Gets the end members ids.
    /// </summary>
    [NotMapped]
    public IReadOnlyList<MineralId> EndMembers
    {
      get
      {
        // A new list is built on every read, so callers get a snapshot that does not follow later
        // changes to ListEndMembers.
        return (from em in this.ListEndMembers
                select em.Id).ToList();
      }
    }

    /// <summary>
    /// Gets a value indicating whether this mineral is a trace mineral for a given recipe.
    /// </summary>
    /// <param name="recipeId">The ID of the recipe.</param>
    /// <returns>
    ///   <c>true</c> if this solid solution is a trace mineral for the given recipe; <c>false</c> if not.
    /// </returns>
    /// <remarks>If the specified recipeId is EmptyRecipeId, the returned value is the same as TraceMineral.</remarks>
    public bool IsTraceMineralForRecipe(RecipeId recipeId)
    {
      // True as soon as any single end member counts as trace for the recipe; with no end members
      // it is false.
      return this.ListEndMembers.Where(m =>
      {
        // The empty recipe id bypasses rule sets and uses each mineral's own flag.
        if (recipeId == RecipeId.EmptyRecipeId)
        {
          return m.TraceMineral;
        }

        // FirstOrDefault takes the first matching rule set if several target the same recipe; a
        // mineral without one falls back to its own TraceMineral flag.
        var ruleSetForRecipe = m.ListRuleSets.FirstOrDefault(rs => rs.Recipe.Id == recipeId);
        return ruleSetForRecipe != null
                 ? ruleSetForRecipe.TraceMineral
                 : m.TraceMineral;
      }).Any();
    }

    /// <summary>
    /// Gets a value indicating whether this mineral is a trace mineral.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this mineral is a trace mineral; otherwise, <c>false</c>.
    /// </value>
    /// <remarks>
    /// This is computed from the minerals that compose this solid solution.
    /// </remarks>
    [NotMapped]
    public bool TraceMineral
    {
      get
      {
        return this.IsTraceMineralForRecipe(RecipeId.EmptyRecipeId);
      }
    }

    #endregion "not mapped"

    /// <summary>
    /// Gets or sets the Dana Group.
    /// </summary>
    public virtual Category Category
    {
      get
      {
        return this.category;
      }

      set
      {
        if (Equals(this.category, value))
        {
          return;
        }

        this.category = value;
        this.OnPropertyChanged("Category");
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this structure is a series or not.
    /// </summary>
    ///<value>Structure vs SolidSolution</value>
    public virtual bool Series
    {
      get
      {
        return this.series;
      }

      set
      {
        if (this.series == value)
        {
          return;
        }

        this.series = value;
        this.OnPropertyChanged("Series");
      }
    }

    /// <summary>
    /// Gets the proper Id of this object instance
    /// </summary>
    public Guid Id
    {
      get
      {
        // Exposes the identifier from the base class under the name used by the interface.
        return this.Guid;
      }
    }

    #endregion Properties

    #region Overrides

    /// <summary>
    /// Converts the value of this instance to its equivalent string representation.
    /// </summary>
    /// <returns>
    /// A string that represents the current <see cref="T:System.Object"/>.
    /// </returns>
    public override string ToString()
    {
      // Prints the end member count, not the members themselves.
      return string.Format("SolidSolution:{0} - [{1}]", this.Name, this.ListEndMembers.Count);
    }

    #endregion Overrides
  }
}
