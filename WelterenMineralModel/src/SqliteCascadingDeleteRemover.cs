using Rendario.Applications.WelterenMineral.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
namespace WelterenMineralModel
{
    /// <summary>
    /// Removes the ON CASCADE DELETE and ON CASCADE UPDATE statements from the Sqlite database table schemas.
    /// This is necessary because these statements are unsupported in the entity framework, and may not cause expected behaviour.
    /// </summary>
    public class SqliteCascadingDeleteRemover
    {
        // The world database instance
        private readonly IXRayDbContext _dbContext;

        /// <summary>
        /// List of tables to scan for cascading delete removal.
        /// </summary>
        public static readonly ISet<string> TablesToUpdate = new HashSet<string> {
            "CompositionalRangeAssay",
            "CompositionalRangeDeportment",
            "GrainAssociations",
            "GrainProperty",
            "Grains",
            "MineralAssociationRecords",
            "ModalMinRecords",
            "ParticleMineralProperty",
            "ParticleCompositionProperty",
            "Particles",
            "ParticleProperty",
            "PixelClassifications",
            "SumSpectrumMetadata",
            "ReportingGroup",
            "ReportingGroupEntry"
        };

        /// <summary>
        /// Create a new instance
        /// </summary>
        /// <param name="dbContext">The database entity context</param>
        public SqliteCascadingDeleteRemover(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Request and remove all cascading logic from the database
        /// </summary>
        public void RemoveCascadingDeletesAndUpdates()
        {
            // The transaction is committed only if some statement actually changed; early returns
            // leave it uncommitted.
            using (var transaction = _dbContext.OpenConnectionAndBeginTransaction())
            {
                var tableCreateStatements = RequestSqlCreateStatementsForTables();
                if (!tableCreateStatements.Any())
                {
                    return;
                }
                if (!RemoveCascadingStringsFromCreateStatements(tableCreateStatements))
                {
                    return;
                }
                OverwriteTableCreateStatements(transaction, tableCreateStatements);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Obtains the table create statements from the Sqlite
        /// </summary>
        /// <returns>A dictionary of key "table name", value "table create statements"</returns>
        public Dictionary<string, string> RequestSqlCreateStatementsForTables()
        {
            var createStatements = new Dictionary<string, string>();
            using (var command = _dbContext.DbConnection.CreateCommand())
            {
                // The LIKE only narrows the scan; a table is kept only when it is also listed in
                // TablesToUpdate.
                command.CommandText = "SELECT name,sql from sqlite_master where sql like '%CASCADE%'";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string tableName = reader.GetString(0);
                        string createStatement = reader.GetString(1);
                        if (TablesToUpdate.Contains(tableName))
                        {
                            // Indexer assignment, so a repeated name keeps the last statement
                            // read.
                            createStatements[tableName] = createStatement;
                        }
                    }
                }
                return createStatements;
            }
        }

        /// <summary>
        /// Removes all cascading statements in place on a given input dictionary of Sqlite table create statement SQL   
        /// </summary>
        /// <param name="sqlTableCreateStatements">Dictionary of key "table name", value "create statement string"</param>
        /// <returns>True if the create statements were modified, false otherwise</returns>
        public static bool RemoveCascadingStringsFromCreateStatements(Dictionary<string, string> sqlTableCreateStatements)
        {
            bool modified = false;
            var replacements = new Dictionary<string, string>();
            foreach (var sqlTableCreateStatement in sqlTableCreateStatements)
            {
                string tableName = sqlTableCreateStatement.Key;
                string createStatement = sqlTableCreateStatement.Value;
                // Matching is case-sensitive and exact, so a lower-case or differently spaced
                // clause is left in place.
                while (createStatement.Contains("ON DELETE CASCADE"))
                {
                    modified = true;
                    createStatement = createStatement.Replace("ON DELETE CASCADE", string.Empty);
                }
                while (createStatement.Contains("ON UPDATE CASCADE"))
                {
                    modified = true;
                    createStatement = createStatement.Replace("ON UPDATE CASCADE", string.Empty);
                }
                // The flag is never reset per table, so once any table changes, every later table
                // is also kept, changed or not.
                if (modified)
                {
                    replacements[tableName] = createStatement;
                }
            }

            if (modified)
            {
                // On success the dictionary is replaced with only the kept entries; on false it is
                // left untouched.
                sqlTableCreateStatements.Clear();
                foreach (var replacement in replacements)
                {
                    sqlTableCreateStatements[replacement.Key] = replacement.Value;
                }
            }
            return modified;
        }

        /// <summary>
        /// Tricks the sqlite_master table into updating the create statements of tables, by modifying the sqlite master table
        /// </summary>
        /// <param name="transaction">A database transaction</param>
        /// <param name="updatedSqlCreateStatements">A dictionary of key "table name", value "update create statement"</param>
        public void OverwriteTableCreateStatements(IDbTransaction transaction, Dictionary<string, string> updatedSqlCreateStatements)
        {
            // Use sqlite only functionality to modify the sqlite_master table
            using (var command = _dbContext.DbConnection.CreateCommand())
            {
                command.Transaction = transaction;
                // Do out-of-spec modifications of the sqlite_master table
                command.CommandText = "PRAGMA writable_schema = on;";
                command.ExecuteNonQuery();
                foreach (var updatedSql in updatedSqlCreateStatements)
                {
                    string newTableSql = updatedSql.Value; 
                    // Replace single quotes with double quotes
                    newTableSql = newTableSql.Replace("'", "\"");
                    string tableName = updatedSql.Key;
                    string sqlCommand = "UPDATE sqlite_master set sql = @sql where name = @name;";
                    command.CommandText = sqlCommand;
                    // Parameters are cleared each pass because the same command object is reused
                    // for every table.
                    command.Parameters.Clear();
                    AddParameter(command, "@sql", newTableSql);
                    AddParameter(command, "@name", tableName);
                    command.ExecuteNonQuery();
                }
                command.Parameters.Clear();
                // Refresh the in-memory DB
                command.CommandText = "PRAGMA schema_version = 2;";
                command.ExecuteNonQuery();
                // Finish modifications of the sqlite_master table
                command.CommandText = "PRAGMA writable_schema = off;";
                command.ExecuteNonQuery();
            }
        }

        private static void AddParameter(IDbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
