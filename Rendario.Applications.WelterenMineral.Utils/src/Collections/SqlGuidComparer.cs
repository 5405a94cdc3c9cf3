using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace Rendario.Applications.WelterenMineral.Utils.Collections
{
    /// <summary>
    /// Orders items by a Guid key the way SQL Server orders uniqueidentifier values.
    /// </summary>
    public class SqlGuidComparer<T> : IComparer<T>
    {
        private readonly Func<T, Guid> _key;

        public SqlGuidComparer(Func<T, Guid> key)
        {
            _key = key;
        }

        public int Compare(T x, T y)
        {
            return new SqlGuid(_key(x)).CompareTo(new SqlGuid(_key(y)));
        }
    }
}
