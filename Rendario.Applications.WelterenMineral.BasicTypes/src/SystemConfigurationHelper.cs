/*
 * Removes duplicates from SystemConfiguration sequences by their Equals, keeping the first
 * occurrence of each in source order.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class SystemConfigurationHelper
    {
        // https://codereview.stackexchange.com/questions/116907/filter-an-enumerable-by-ieqa-selector
        public static List<SystemConfiguration> Distinct(this IEnumerable<SystemConfiguration> source){
            List<SystemConfiguration> result = new List<SystemConfiguration>();
            // Each item is compared with every kept one, so the cost grows with the square of the
            // count.
            foreach (SystemConfiguration systemConf in source)
                if(!result.Any(x => x.Equals(systemConf)))
                    result.Add(systemConf);
            return result;
        }
    }
}
