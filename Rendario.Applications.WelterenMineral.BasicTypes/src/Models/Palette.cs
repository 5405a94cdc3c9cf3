/*
 * Table-mapped colour scheme that links categories to colours through a list of association
 * entries. TryGetColor finds the single entry whose category Guid matches the one given and
 * returns its colour, with a bool reporting whether a match existed.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("Palette")]
    public class Palette : DataModelBase
    {
        public Palette()
        {
            ColorsCategoriesList = new System.Collections.Generic.List<ColorPaletteCategoryAssociation>();
        }

        public string Name
        {
            get => name;
            set
            {
                if (string.Equals(name, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                name = value;
                OnPropertyChanged("Name");
            }
        }

        public virtual System.Collections.Generic.List<ColorPaletteCategoryAssociation> ColorsCategoriesList
        {
            get => colorsCategoriesList;
            set
            {
                if (object.Equals(colorsCategoriesList, value))
                {
                    return;
                }

                colorsCategoriesList = value;
                OnPropertyChanged("ColorsCategoriesList");
            }
        }

        public bool TryGetColor(
            Guid categoryGuid,
            out Color color)
        {
            // SingleOrDefault throws InvalidOperationException when two entries match the same
            // Guid, so each category may appear at most once; an entry whose Category is null
            // throws NullReferenceException when the lambda reaches it.
            var association = ColorsCategoriesList.SingleOrDefault(cpa => cpa.Category.Guid == categoryGuid);
            if (association == null)
            {
                // An out argument must be assigned on every path, so a miss hands back Transparent
                // along with false.
                color = Color.Transparent;
                return false;
            }

            color = association.ColorAsColor;
            return true;
        }

        private string name;
        private System.Collections.Generic.List<ColorPaletteCategoryAssociation> colorsCategoriesList;
    }
}
