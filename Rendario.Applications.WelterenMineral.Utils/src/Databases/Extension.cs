/*
 * Helpers for database code. DatabaseGuidFactory makes sequential GUIDs and converts GUIDs to and
 * from SQLite blob literals, and DataReaderExtensions read columns that may hold DBNull.
 * DbConnectionExtensions pull the database file path out of a connection string and derive a
 * sibling file name from it. The connection-string parsing expects the form
 * DBUtils.GetSQLiteConnectionString produces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public static class DatabaseGuidFactory
    {
        [DllImport("rpcrt4.dll", SetLastError = true)]
        private static extern int UuidCreateSequential(out Guid guid);

        /// <summary>
        /// Bytes come in ToByteArray order as two lowercase hex digits each, so the 16 bytes become
        /// 32 digits and the whole literal is 35 characters. For example, a first byte of 0x0a
        /// starts the digits with 0a.
        /// </summary>
        public static string AsHexSqlReady(this Guid guid)
        {
            var barray = guid.ToByteArray();
            var sb = new StringBuilder(barray.Length * 2);
            foreach (byte x in barray)
            {
                sb.AppendFormat("{0:x2}", x);
            }
            var hex = sb.ToString();
            return String.Format("X'{0}'", hex);
        }

        /// <summary>
        /// Reads back the form AsHexSqlReady writes: X'' around the 32 hex digits of the GUID's byte array.
        /// </summary>
        public static bool TryParseHexSqlReady(string hexSqlReady, out Guid guid)
        {
            guid = Guid.Empty;
            var text = hexSqlReady?.Trim();
            // Surrounding whitespace is trimmed first. The length 35 is the two-character prefix,
            // 32 digits and the closing quote, and the prefix letter may be either case.
            if (text == null || text.Length != 35 || !text.StartsWith("X'", StringComparison.OrdinalIgnoreCase) || !text.EndsWith("'"))
            {
                return false;
            }
            var barray = new byte[16];
            for (var i = 0; i < barray.Length; i++)
            {
                // Byte i starts at offset 2 + 2i, so byte 0 comes from characters 2 and 3 and byte
                // 15 from characters 32 and 33.
                if (!byte.TryParse(text.Substring(2 + 2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out barray[i]))
                {
                    return false;
                }
            }
            guid = new Guid(barray);
            return true;
        }

        public static Guid NextSequentialGuid()
        {
            Guid guid;
            int hr = UuidCreateSequential(out guid);
            // Any non-zero status falls back to a random GUID, which is not sequential.
            if (hr != 0)
                return Guid.NewGuid();

            var b = guid.ToByteArray();
            var bGuid = new byte[16];
            // Reverses the first four bytes, swaps each of the next two byte pairs and keeps the
            // last eight, so input bytes b0…b15 become b3 b2 b1 b0 b5 b4 b7 b6 b8…b15.
            bGuid[3] = b[0]; bGuid[2] = b[1]; bGuid[1] = b[2]; bGuid[0] = b[3];
            bGuid[5] = b[4]; bGuid[4] = b[5]; bGuid[7] = b[6]; bGuid[6] = b[7];
            bGuid[8] = b[8]; bGuid[9] = b[9]; bGuid[10] = b[10]; bGuid[11] = b[11];
            bGuid[12] = b[12]; bGuid[13] = b[13]; bGuid[14] = b[14]; bGuid[15] = b[15];

            return new Guid(bGuid);
        }
    }
    
    public static class DataReaderExtensions
    {
        public static T GetValueOrDefault<T>(this IDataRecord row, string fieldName)
        {
            var ordinal = row.GetOrdinal(fieldName);
            return row.GetValueOrDefault<T>(ordinal);
        }

        public static T GetValueOrDefault<T>(this IDataRecord row, int ordinal)
        {
            // The value is cast straight from object, so T must match the provider's runtime type;
            // for example, an Int64 column read as int throws instead of converting.
            return row.IsDBNull(ordinal) ? default(T) : (T)row.GetValue(ordinal);
        }
        public static double? GetNullableDouble(this IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? default(double?) : row.GetDouble(ordinal);
        }
        public static bool? GetNullableBool(this IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? default(bool?) : row.GetBoolean(ordinal);
        }
        public static string GetNullableString(this IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? default(string) : row.GetString(ordinal);
        }
        public static int? GetNullableInt32(this IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? default(int?) : row.GetInt32(ordinal);
        }
    }
    
    public static class DbConnectionExtensions
    {
        public static string GetMineralDatabaseFromDbConnectionString(string connectionString)
        {
            //"datasource=\"mydb\";foreign keys=true;BinaryGuid=True"
            var dbFilePath = GetConnectionMetadata(connectionString)["datasource"];
            // Key matching is exact after trimming, and only quote characters are stripped, so
            // datasource="C:\data\a.db" yields C:\data\a.db.
            return dbFilePath.Replace("\"", "");
        }

        public static string GetXrayFilenameForDbConnectionString(string connectionString)
        {
            var mineralDbPath = GetMineralDatabaseFromDbConnectionString(connectionString);
            // Every occurrence of .db is replaced; for example, C:\data\scan.db gives
            // C:\data\scan.isdx.
            return mineralDbPath.Replace(".db", ".isdx");
        }
        public static string GetXrayFilenameForDbConnection(this IDbConnection dbConnection)
        {
            return GetXrayFilenameForDbConnectionString(dbConnection.ConnectionString);
        }
        public static string GetMineralDatabaseFilenameFromDbConnection(this IDbConnection dbConnection)
        {
            return GetMineralDatabaseFromDbConnectionString(dbConnection.ConnectionString);
        }

        private static Dictionary<string, string> GetConnectionMetadata(string connectionString)
        {
            // Each ;-separated part must contain = and each key must be unique, or indexing or
            // ToDictionary throws. Text after a second = in a part is dropped.
            return connectionString.Split(';')
                .Select(s => s.Split('='))
                .ToDictionary(key => key[0].Trim(), value => value[1].Trim());
        }
    }
}
