/*
 * A named palette entity, mapped to the ElementPalette table, that owns a list of element colours.
 * Both properties raise a change notification only when the value really changes. Their setters
 * are protected, so outside code sets the name only through the constructor.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ElementPalette")]
    public class ElementPalette : DataModelBase
    {
        private string name;
        private List<ElementColour> elementColours;

        public virtual string Name
        {
            get => name;
            protected set
            {
                // Compares by string content, and two null names count as equal, so setting the
                // same text again raises no notification.
                if (string.Equals(name, value)) return;
                name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public ElementPalette(string name)
        {
            Name = name;
            ElementColours = new List<ElementColour>();
        }

        /// <summary>
        /// Leaves Name null but still creates an empty list, so ElementColours is not null after
        /// either constructor.
        /// </summary>
        [System.Obsolete]
        public ElementPalette()
        {
            ElementColours = new List<ElementColour>();
        }

        public virtual List<ElementColour> ElementColours
        {
            get => elementColours;
            protected set
            {
                if (Equals(elementColours, value)) return;
                elementColours = value;
                OnPropertyChanged(nameof(ElementColours));
            }
        }
    }
}
