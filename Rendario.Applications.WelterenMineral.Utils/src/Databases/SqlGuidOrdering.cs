using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public static class SqlGuidOrdering
    {
        /// <summary>
        /// Orders by the key the way the database orders GUIDs (SqlGuidComparer), so rows are
        /// written in index order.
        /// </summary>
        public static IOrderedEnumerable<T> OrderBySqlGuid<T>(this IEnumerable<T> source, Func<T, Guid> key)
        {
            return source.OrderBy(item => item, new SqlGuidComparer<T>(key));
        }
    }
}
