/*
 * Table-mapped model for a named grouping that owns an ordered list of GroupingLevel entries.
 * SetGroupingLevels builds those entries from plain names, linking each one back to this grouping
 * and numbering them in argument order.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MoreLinq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("MineralGrouping")]
    public class MineralGrouping : DataModelBase
    {
        public MineralGrouping()
        {
            // Starts empty so SetGroupingLevels can append without a null check.
            GroupingLevels = new System.Collections.Generic.List<GroupingLevel>();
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

        public virtual System.Collections.Generic.List<GroupingLevel> GroupingLevels
        {
            get => groupingLevels;
            set
            {
                if (object.Equals(groupingLevels, value))
                {
                    return;
                }

                groupingLevels = value;
                OnPropertyChanged("GroupingLevels");
            }
        }

        /// <summary>
        /// Appends without clearing, and numbering restarts at 0 on every call, so
        /// SetGroupingLevels("A","B") followed by SetGroupingLevels("C") gives orders 0, 1, 0.
        /// </summary>
        public void SetGroupingLevels(params string[] levels)
        {
            var idx = 0;
            foreach (var level in levels)
            {
                // Adding to the existing list calls no OnPropertyChanged for GroupingLevels; each
                // new level's own setters make their calls during initialization.
                GroupingLevels.Add(new GroupingLevel
                {
                    MineralGrouping = this,
                    Name = level,
                    Order = idx
                });
                ++idx;
            }
        }

        private string name;
        private System.Collections.Generic.List<GroupingLevel> groupingLevels;
    }
}
