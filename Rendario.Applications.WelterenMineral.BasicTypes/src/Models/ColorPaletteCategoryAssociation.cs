/*
 * Links one category to one palette and stores the colour for that pair as a single string, the
 * only persisted colour value. Palette and Category are navigation properties whose Guid keys sit
 * in PaletteId and CategoryId, mapped to the Palette_Id and Category_Id columns. ColorAsColor and
 * ColorAsWpfColor are unmapped views that parse and rewrite that string through System.Drawing and
 * WPF, and each write to Color notifies all three names so bindings on either view refresh.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Drawing.Drawing2D;
using Drawing = System.Drawing;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ColorPaletteCategoryAssociation")]
    public class ColorPaletteCategoryAssociation : DataModelValidationBase
    {

        #region Fields

        private string _color;
        private Guid _paletteId;
        private Palette _palette;
        private Guid _categoryId;
        private Category _category;

        #endregion

        #region Properties

        /// <summary>
        /// Parsed with ColorTranslator.FromHtml on every read. Writing uses ColorTranslator.ToHtml,
        /// which drops alpha and stores a known colour by name, such as Red, and other colours as
        /// #RRGGBB.
        /// </summary>
        [NotMapped]
        public Color ColorAsColor
        {
            get
            {
                return System.Drawing.ColorTranslator.FromHtml(Color);
            }
            set
            {
                if (Equals(ColorAsColor, value))
                {
                    return;
                }
                Color = System.Drawing.ColorTranslator.ToHtml(value);
                RaisePropertyChanged("ColorAsColor");
            }
        }

        [NotMapped]
        public System.Windows.Media.Color ColorAsWpfColor
        {
            get
            {
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Color); 
            }
            set
            {
                // Compares with the colour decoded from the current string, so assigning an equal
                // colour changes nothing.
                if (Equals(ColorAsWpfColor, value))
                {
                    return;
                }
                // Keeps only RGB as two uppercase hex digits each, e.g. R=255, G=128, B=0 becomes
                // #FF8000.
                Color = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
                RaisePropertyChanged("ColorAsWpfColor");
            }
        }

        public virtual string Color
        {
            get { return _color; }
            set
            {
                if (string.Equals(_color, value, StringComparison.Ordinal))
                {
                    return;
                }
                _color = value;
                RaisePropertyChanged("ColorAsColor");
                RaisePropertyChanged("ColorAsWpfColor");
                RaisePropertyChanged("Color");
            }
        }

        [Column("Palette_Id")]
        public virtual Guid PaletteId
        {
            get
            {
                return _paletteId;
            }
            set
            {
                if (_paletteId.Equals(value))
                {
                    return;
                }
                _paletteId = value;
                RaisePropertyChanged("PaletteId");
            }
        }

        [ForeignKey("PaletteId")]
        public virtual Palette Palette
        {
            get
            {
                return _palette;
            }
            set
            {
                if (Equals(_palette, value))
                {
                    return;
                }
                _palette = value;
                RaisePropertyChanged("Palette");
            }
        }

        /// <summary>
        /// Holds the Guid key of the linked Category (its inherited Id column), not the dotted
        /// string CategoryId that Category exposes.
        /// </summary>
        [Column("Category_Id")]
        public virtual Guid CategoryId
        {
            get
            {
                return _categoryId;
            }
            set
            {
                if (_categoryId.Equals(value))
                {
                    return;
                }
                _categoryId = value;
                RaisePropertyChanged("CategoryId");
            }
        }

        [ForeignKey("CategoryId")]
        public virtual Category Category
        {
            get
            {
                return _category;
            }
            set
            {
                if (Equals(_category, value))
                {
                    return;
                }
                _category = value;
                RaisePropertyChanged("Category");
            }
        }
        #endregion
    }
}
