/*
 * Replaces every row of each recipe table in a destination database with the rows of the same
 * table in a mineral reference database. The recipe id is only checked for existence in the
 * reference database; the copy then works on whole tables. The reference file is attached to the
 * destination's SQLite connection under the schema name mre, so each table is copied with a single
 * DELETE and INSERT ... SELECT inside one transaction. Foreign-key enforcement is switched off
 * around the transaction and switched back on, and the file detached, in a finally block.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database.Copying
{
    /// <summary>
    /// Copies a recipe from the mineral reference database into a measurement database, with all
    /// the reference data its minerals rest on.
    /// </summary>
    public interface IRecipeCopier
    {
        /// <summary>
        /// False when the reference database holds no recipe with this id; nothing is copied then.
        /// </summary>
        bool CopyFromMineralReferenceDatabase(RecipeId recipeId, IXRayDbContextFactory destinationFactory);
    }

    /// <summary>
    /// Both databases have the same schema once migrated, so the recipe tables of the destination
    /// (XRayDbContextFactory.RecipeTables) are replaced row for row by those of the reference
    /// database (attached to the destination's connection), in one transaction.
    /// </summary>
    public class RecipeCopier : IRecipeCopier
    {
        private readonly IMineralReferenceDbContextFactory _mreDbContextFactory;

        public RecipeCopier(IMineralReferenceDbContextFactory mreDbContextFactory)
        {
            _mreDbContextFactory = mreDbContextFactory;
        }

        public bool CopyFromMineralReferenceDatabase(RecipeId recipeId, IXRayDbContextFactory destinationFactory)
        {
            using (var mreContext = _mreDbContextFactory.Connect(DbConnectMode.ReadOnly))
            {
                // AsEnumerable loads every recipe and compares ids in memory, not in a database
                // query.
                if (!mreContext.RecipesList.AsEnumerable().Any(recipe => recipe.Id == recipeId))
                {
                    return false;
                }
            }

            using (var connection = destinationFactory.ConnectRaw(DbConnectMode.Write))
            {
                // Opened only when needed, since the factory may return a connection that is
                // already open.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                using (var attach = new SQLiteCommand("ATTACH DATABASE @path AS mre", connection))
                {
                    attach.Parameters.AddWithValue("@path", _mreDbContextFactory.DatabaseFilePath);
                    attach.ExecuteNonQuery();
                }

                // Runs before the transaction begins. The finally block below turns it back on,
                // even if a copy throws.
                Execute(connection, RawSql.DisableForeignKeyConstraintForSqlite);
                try
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var table in XRayDbContextFactory.RecipeTables)
                        {
                            // Only columns present in both schemas are copied, so a column that
                            // one side lacks is left out. A table missing from either schema
                            // yields no columns and is skipped.
                            var columns = Columns(connection, "main", table).Intersect(Columns(connection, "mre", table)).Select(c => $"\"{c}\"").ToList();
                            if (columns.Count == 0)
                            {
                                continue;
                            }

                            var columnList = string.Join(", ", columns);
                            // All existing rows go, not just those tied to the recipe. If Commit
                            // is not reached, disposing the transaction rolls this back.
                            Execute(connection, $"DELETE FROM main.\"{table}\"");
                            Execute(connection, $"INSERT INTO main.\"{table}\" ({columnList}) SELECT {columnList} FROM mre.\"{table}\"");
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    Execute(connection, RawSql.EnableForeignKeyConstraintForSqlite);
                    // Comes after the transaction has ended, because SQLite cannot detach a
                    // database while a transaction is open.
                    Execute(connection, "DETACH DATABASE mre");
                }
            }

            return true;
        }

        private static IEnumerable<string> Columns(SQLiteConnection connection, string schema, string table)
        {
            var columns = new List<string>();
            using (var command = new SQLiteCommand($"PRAGMA {schema}.table_info(\"{table}\")", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Column 1 of each table_info row holds the column name.
                    columns.Add(reader.GetString(1));
                }
            }
            return columns;
        }

        private static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
