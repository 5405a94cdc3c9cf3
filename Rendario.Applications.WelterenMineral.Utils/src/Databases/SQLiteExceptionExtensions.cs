using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public static class SQLiteExceptionExtensions
    {
        /// <summary>
        /// True when SQLite failed because the disk (or the database's size limit) is full.
        /// </summary>
        public static bool IsSqliteExceptionOutOfDiskSpace(this SQLiteException ex)
        {
            return ex.ResultCode == SQLiteErrorCode.Full;
        }
    }
}
