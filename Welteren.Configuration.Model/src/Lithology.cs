/*
 * A named rock class defined by one or more regions; the regions are copied into a list at
 * construction.
 */
namespace Welteren.Configuration.Model
{
    using System.Collections.Generic;
    using System.Linq;

    public class Lithology
    {
        public Lithology(string name, IEnumerable<LithologyRegion> regions)
        {
            Name = name;
            Regions = regions.ToList();
        }

        public string Name { get; private set; }

        public ICollection<LithologyRegion> Regions { get; private set; }
    }
}
