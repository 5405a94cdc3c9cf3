using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Rendario.Applications.WelterenMineral.Database.BulkInsert
{
    /// <summary>
    /// Sorts entities in the order SQLite keeps their GUID keys (stored as 16-byte blobs, compared byte by byte),
    /// so bulk inserts append to the primary-key index in order.
    /// </summary>
    public static class SqliteGuidSorter
    {
        public static Task<List<T>> SortBySqlGuid<T>(IEnumerable<T> entities, Func<T, Guid> key)
        {
            return Task.Run(() => entities.OrderBy(key, SqliteGuidComparer.Instance).ToList());
        }

        /// <summary>
        /// Sorts the entities taken from the result of an earlier sort, once that sort is done.
        /// </summary>
        public static Task<List<TEmbedded>> SortEmbeddedEntityFromPreviousTask<T, TEmbedded>(Task<List<T>> previousTask,
            Func<List<T>, List<TEmbedded>> select, Func<TEmbedded, Guid> key)
        {
            return previousTask.ContinueWith(task => select(task.Result).OrderBy(key, SqliteGuidComparer.Instance).ToList());
        }
    }

    /// <summary>
    /// Compares GUIDs as SQLite compares them stored as binary: the bytes of ToByteArray in turn.
    /// </summary>
    public sealed class SqliteGuidComparer : IComparer<Guid>
    {
        public static readonly SqliteGuidComparer Instance = new SqliteGuidComparer();

        public int Compare(Guid x, Guid y)
        {
            var a = x.ToByteArray();
            var b = y.ToByteArray();
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }

            return 0;
        }
    }
}
