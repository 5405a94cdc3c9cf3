/*
 * Runs one round trip on a fresh database file: create a table, insert two rows in a committed
 * transaction, roll back a delete, trigger two errors, then read both rows back with their column
 * types.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// System.Data.SQLite over the native engine in the output folder: the package's SQLite.Interop.dll, or with
    /// SQLITE_INTEROP=replacement (and on aarch64) the stand-in of stubs/sqlite-interop.
    /// </summary>
    public class SqliteInteropTests
    {
        [Fact]
        public void ProviderRunsOnTheNativeEngine()
        {
            var file = Path.Combine(Path.GetTempPath(), "sqlite-interop-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                // With Pooling=False, disposing the connection closes the file, so the File.Delete
                // in finally can remove it.
                using (var connection = new SQLiteConnection("Data Source=" + file + ";Pooling=False"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "CREATE TABLE Sample (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE, Weight REAL, Data BLOB)";
                        command.ExecuteNonQuery();
                    }

                    using (var transaction = connection.BeginTransaction())
                    using (var insert = new SQLiteCommand("INSERT INTO Sample (Name, Weight, Data) VALUES (@name, @weight, @data)", connection, transaction))
                    {
                        // The non-ASCII character checks that text round-trips intact through the
                        // native engine.
                        insert.Parameters.AddWithValue("@name", "Quartz ü");
                        insert.Parameters.AddWithValue("@weight", 2.65);
                        insert.Parameters.AddWithValue("@data", new byte[] { 1, 0, 255 });
                        Assert.Equal(1, insert.ExecuteNonQuery());
                        // The same command is reused; the new Values are bound on the next
                        // execution, and DBNull.Value stores SQL NULL.
                        insert.Parameters["@name"].Value = "Pyrite";
                        insert.Parameters["@weight"].Value = DBNull.Value;
                        insert.Parameters["@data"].Value = DBNull.Value;
                        insert.ExecuteNonQuery();
                        transaction.Commit();
                    }

                    // The delete is rolled back, so both rows must still be there when they are
                    // read below.
                    using (var transaction = connection.BeginTransaction())
                    {
                        new SQLiteCommand("DELETE FROM Sample", connection, transaction).ExecuteNonQuery();
                        transaction.Rollback();
                    }

                    // Pyrite is already stored, so the UNIQUE constraint on Name rejects this
                    // insert.
                    var duplicate = new SQLiteCommand("INSERT INTO Sample (Name) VALUES ('Pyrite')", connection);
                    var error = Assert.Throws<SQLiteException>(() => duplicate.ExecuteNonQuery());
                    Assert.Equal(SQLiteErrorCode.Constraint, error.ResultCode);
                    Assert.Contains("UNIQUE constraint failed: Sample.Name", error.Message);
                    Assert.Throws<SQLiteException>(() => new SQLiteCommand("SELECT * FROM Missing", connection).ExecuteReader());

                    using (var select = new SQLiteCommand("SELECT Id, Name, Weight, Data FROM Sample WHERE Id >= @first ORDER BY Id", connection))
                    {
                        // On an empty table, INTEGER PRIMARY KEY ids start at 1, so this selects
                        // both rows.
                        select.Parameters.AddWithValue("@first", 1L);
                        using (var reader = select.ExecuteReader())
                        {
                            Assert.Equal("Name", reader.GetName(1));
                            Assert.Equal("TEXT", reader.GetDataTypeName(1));
                            Assert.True(reader.Read());
                            Assert.Equal(1L, reader.GetInt64(0));
                            Assert.Equal("Quartz ü", reader.GetString(1));
                            Assert.Equal(2.65, reader.GetDouble(2));
                            // The zero byte in the middle checks that the blob is not cut short at
                            // a null byte.
                            Assert.Equal(new byte[] { 1, 0, 255 }, (byte[])reader.GetValue(3));
                            Assert.True(reader.Read());
                            Assert.Equal("Pyrite", reader.GetString(1));
                            Assert.True(reader.IsDBNull(2));
                            Assert.True(reader.IsDBNull(3));
                            // Only two rows were committed.
                            Assert.False(reader.Read());
                        }
                    }
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
