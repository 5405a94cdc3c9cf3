using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public static class MineralChemistryExtensions
    {
        /// <summary>
        /// The mineral's element weight percentages by atomic number; a component without a
        /// percentage counts as 0.
        /// </summary>
        public static SortedList<int, double> GetChemistry(this Mineral mineral)
        {
            return new SortedList<int, double>(mineral.ListComponents
                .ToDictionary(c => QSPeriodicTable.GetElement(c.ElementSymbol).AtomicNumber, c => (double)c.Percentage.GetValueOrDefault()));
        }
    }
}
