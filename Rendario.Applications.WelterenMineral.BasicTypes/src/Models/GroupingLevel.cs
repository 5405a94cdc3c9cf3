/*
 * Table-mapped model for one level inside a mineral grouping, holding its name, its position and
 * the categories filed under it. Each setter returns early when the new value matches the current
 * one (ordinal text comparison for Name, value comparison for Order, object.Equals for the
 * references); otherwise it stores the value and calls OnPropertyChanged with the property name.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("GroupingLevel")]
    public class GroupingLevel : DataModelBase
    {
        public GroupingLevel()
        {
            // Starting with an empty list lets callers add categories without a null check;
            // because the field is still null here, this assignment passes the equality check and
            // calls OnPropertyChanged.
            Categories = new System.Collections.Generic.List<Category>();
        }

        public string Name
        {
            get => name;
            set
            {
                // Ordinal comparison is case-sensitive, so renaming "Rock" to "rock" still counts
                // as a change.
                if (string.Equals(name, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                name = value;
                OnPropertyChanged("Name");
            }
        }

        public int Order
        {
            get => order;
            set
            {
                if (order == value)
                {
                    return;
                }

                order = value;
                OnPropertyChanged("Order");
            }
        }

        public virtual MineralGrouping MineralGrouping
        {
            get => mineralGrouping;
            set
            {
                if (object.Equals(mineralGrouping, value))
                {
                    return;
                }

                mineralGrouping = value;
                OnPropertyChanged("MineralGrouping");
            }
        }

        public virtual System.Collections.Generic.List<Category> Categories
        {
            get => categories;
            set
            {
                // Only replacing the list instance calls OnPropertyChanged; adding to or removing
                // from the current list does not.
                if (object.Equals(categories, value))
                {
                    return;
                }

                categories = value;
                OnPropertyChanged("Categories");
            }
        }

        private string name;
        private int order;
        private MineralGrouping mineralGrouping;
        private System.Collections.Generic.List<Category> categories;
    }
}
