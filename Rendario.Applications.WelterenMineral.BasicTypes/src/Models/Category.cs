/*
 * Models a node in a tree of categories that belongs to a grouping level, collects minerals and
 * carries one colour per palette. The naming constructor adds the new node to its parent's
 * SubCategories and its level's Categories and builds a dotted id with two digits per tier from
 * the position it takes there. FullName and GetTopLevelCategory walk up through CategoryParent,
 * while GetAllMinerals walks down through SubCategories. Every setter goes through
 * RaisePropertyChanged of the validation base, so changes are validated when validation is in use.
 * Colours are held in ColorPaletteCategoryAssociation entries and read or written through GetColor
 * and SetColor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Validation;
using Drawing = System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("Category")]
    public class Category : DataModelValidationBase
    {
        #region Fields

        /// <summary>
        /// Dotted position string such as 02.05, built by the naming constructor; it is separate
        /// from the inherited Guid key mapped to the Id column.
        /// </summary>
        private string _categoryId;
        private string _name;
        private Category _categoryParent;
        private List<Category> _subCategories;
        private List<Mineral> _minerals;
        private GroupingLevel _level;
        private List<ColorPaletteCategoryAssociation> _colorsPalettesList;
        private List<SolidSolution> _solidSolutionsList;

        #endregion

        #region Constructors

        /// <summary>
        /// Every instance, including those made by the naming constructor, starts with empty
        /// SubCategories, Minerals and ColorsPalettesList, so Count, Add and GetAllMinerals work
        /// without null checks; SolidSolutionsList is not created here and stays null until
        /// assigned.
        /// </summary>
        public Category()
        {
            SubCategories = new List<Category>();
            Minerals = new List<Mineral>();
            ColorsPalettesList = new List<ColorPaletteCategoryAssociation>();
        }

        public Category(string name, Category parent, GroupingLevel level) : this()
        {
            Name = name;
            CategoryParent = parent;
            Level = level;
            
            // A child's id is the parent's id plus this node's one-based position among its
            // siblings; e.g. a parent 03 that already had one child gives 03.02.
            if (CategoryParent != null)
            {
                CategoryParent.SubCategories.Add(this);
                // Count already includes this category after the Add above, so a first child
                // ends in 01.
                CategoryId = $"{CategoryParent.CategoryId}.{parent.SubCategories.Count:00}";
            }
            else
            {
                // A root's number is one more than the entries the level held before this node is
                // appended below; e.g. a level with 2 categories gives 03. A null level with no
                // parent throws NullReferenceException here. The 00 format only pads, so a
                // hundredth entry yields 100.
                CategoryId = $"{Level.Categories.Count + 1:00}";
            }

            level?.Categories.Add(this);
        }
        #endregion

        #region Properties
        public string CategoryId
        {
            get { return _categoryId; }
            set
            {
                // Setters in this class return early on an unchanged value (ordinal for strings,
                // Equals otherwise), so a repeated assignment raises no notification and triggers
                // no validation.
                if (string.Equals(_categoryId, value, StringComparison.Ordinal))
                {
                    return;
                }
                _categoryId = value;
                RaisePropertyChanged("CategoryId");
            }
        }

        public static string NameErrorMessage => $"A {nameof(Category)} name can't contain any of the following characters:\n \\ / : * ? \" < > |";

        /// <summary>
        /// Both rules run under DataAnnotations validation: Required rejects null, empty or
        /// whitespace-only names, and the custom rule is the public static NameValidation below,
        /// looked up by name.
        /// </summary>
        [CustomValidation(typeof(Category), "NameValidation")]
        [Required(ErrorMessage = "Name is required")]
        public string Name
        {
            get { return _name; }
            set
            {
                if (string.Equals(_name, value, StringComparison.Ordinal))
                {
                    return;
                }
                _name = value;
                RaisePropertyChanged("FullName");
                RaisePropertyChanged("Name");
            }
        }

        public virtual Category CategoryParent
        {
            get { return _categoryParent; }
            set
            {
                if (Equals(_categoryParent, value))
                {
                    return;
                }
                // Only this reference changes; neither parent's SubCategories list nor this node's
                // CategoryId is updated.
                _categoryParent = value;
                RaisePropertyChanged("FullName");
                RaisePropertyChanged("CategoryParent");
            }
        }

        public virtual List<Category> SubCategories
        {
            get { return _subCategories; }
            set
            {
                if (Equals(_subCategories, value))
                {
                    return;
                }
                _subCategories = value;
                RaisePropertyChanged("SubCategories");
            }
        }

        public virtual List<Mineral> Minerals
        {
            get { return _minerals; }
            set
            {
                if (Equals(_minerals, value))
                {
                    return;
                }
                _minerals = value;
                RaisePropertyChanged("Minerals");
            }
        }

        public virtual GroupingLevel Level
        {
            get { return _level; }
            set
            {
                if (Equals(_level, value))
                {
                    return;
                }
                _level = value;
                RaisePropertyChanged("Level");
            }
        }

        public virtual List<ColorPaletteCategoryAssociation> ColorsPalettesList
        {
            get
            {
                return _colorsPalettesList;
            }
            set
            {
                if (Equals(_colorsPalettesList, value))
                {
                    return;
                }
                _colorsPalettesList = value;
                RaisePropertyChanged("ColorsPalettesList");
            }
        }
        
        /// <summary>
        /// Solid Solutions that include this Category.
        /// </summary>
        public virtual List<SolidSolution> SolidSolutionsList
        {
            get
            {
                return _solidSolutionsList;
            }
            set
            {
                if (Equals(_solidSolutionsList, value))
                {
                    return;
                }
                _solidSolutionsList = value;
                RaisePropertyChanged("SolidSolutionsList");
            }
        }

        /// <summary>
        /// Not stored; built recursively from the root down, e.g. a grandchild reads "A | B | C".
        /// </summary>
        [NotMapped]
        public string FullName
        {
            get
            {
                if (CategoryParent != null)
                    return $"{CategoryParent.FullName} | {Name}";
                return Name;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns only minerals held by leaf categories: a node with any subcategory ignores its
        /// own Minerals list. E.g. children A (2 minerals, no children) and B (3 minerals, no
        /// children) give those 5. The result is a lazy query, so it reflects the lists when it is
        /// enumerated.
        /// </summary>
        public IEnumerable<Mineral> GetAllMinerals()
        {
            if (SubCategories.Count > 0)
            {
                return SubCategories.SelectMany(s => s.GetAllMinerals());      
            }
            return Minerals;
        }

        public void ChangeParent(Category newParentCategory)
        {
            throw new Exception("Impelemnt feature");
        }

        /// <summary>
        /// Recurses through CategoryParent until a node has no parent; a root returns itself.
        /// </summary>
        public Category GetTopLevelCategory()
        {
            if (CategoryParent != null)
            {
                return CategoryParent.GetTopLevelCategory();
            }
            return this;
   
        }

        /// <summary>
        /// Failures are reported against context.MemberName so the error attaches to the property
        /// being validated; NameValidator decides which names pass.
        /// </summary>
        public static ValidationResult NameValidation(string name, ValidationContext context)
        {
            if (!NameValidator.NameIsOkay(name))
            {
                return new ValidationResult(NameErrorMessage.Replace("\\n", Environment.NewLine), new[] { context.MemberName});
            }
            return ValidationResult.Success;
        }

        /// <summary>
        /// Finds the single association whose Palette is == the argument and parses its stored
        /// string with WPF's ColorConverter. An empty list throws MissingFieldException, no match
        /// throws NotImplementedException, and two associations for the same palette make
        /// SingleOrDefault throw InvalidOperationException.
        /// </summary>
        public Color GetColor(Palette palette)
        {
            if (!ColorsPalettesList.Any())
            {
                throw new MissingFieldException("Trying to obtain a colour palette that doesn't exist");
            }
            var colorPaletteCategoryAssociation = ColorsPalettesList.SingleOrDefault(cp => cp.Palette == palette);

            if (Equals(colorPaletteCategoryAssociation, null))
            {
                throw new NotImplementedException("Support of non-default palette is not supported yet.");
            }

            return (Color)ColorConverter.ConvertFromString(colorPaletteCategoryAssociation.Color);
        }

        /// <summary>
        /// An empty list just finds no match and throws NotImplementedException. Writing through
        /// ColorAsWpfColor stores #RRGGBB, so alpha is not kept.
        /// </summary>
        public void SetColor(Palette palette, Color color)
        {
            var colorPaletteCategoryAssociation = ColorsPalettesList.SingleOrDefault(cp => cp.Palette == palette);
            if (Equals(colorPaletteCategoryAssociation, null))
            {
                throw new NotImplementedException("Support of non-default palette is not supported yet.");
            }
            colorPaletteCategoryAssociation.ColorAsWpfColor = color;

        }
        #endregion
    }
}
