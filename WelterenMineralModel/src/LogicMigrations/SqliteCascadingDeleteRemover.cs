using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.SqliteBehaviour;
using System.Linq;

namespace WelterenMineralModel.LogicMigrations
{
    /// <summary>
    /// A "quick and dirty" approach to remove SQLite cascading deletes and updates
    /// from Database foreign keys. Instead of attempting to rebuild the database to remove
    /// previous statements, this class removes statements from the foreign keys in a database
    /// from the sqlite_master table.
    /// See: https://sqlite.org/pragma.html#pragma_writable_schema
    /// </summary>
    public class SqliteCascadingDeleteRemover
    {
        private readonly IXRayDbContext _dbContext;
        private readonly SQLiteTableSchemaUpdate _sqliteSchemaUpdate;

        /// <summary>
        /// Only these tables have their create statements rewritten; other tables keep any
        /// cascading clauses.
        /// </summary>
        public static readonly ISet<string> TablesToUpdate = new HashSet<string>()
        {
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

        public SqliteCascadingDeleteRemover(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
            _sqliteSchemaUpdate = new SQLiteTableSchemaUpdate(TablesToUpdate);
        }

        /// <summary>
        /// Goes through and removes the entirety of any CASCADE DELETE or UPDATE strings found
        /// in existing create statements in the Database.
        /// </summary>
        public void RemoveCascadingDeletesAndUpdates()
        {
            using (var transaction = _dbContext.OpenConnectionAndBeginTransaction())
            {
                var tableSchemaStatements = _sqliteSchemaUpdate.RequestSqlCreateStatementsForTablesWithCascadingDeletes(_dbContext.DbConnection);
                // Returning here disposes the transaction without committing, which leaves the
                // schema as it was.
                if(!tableSchemaStatements.Any())
                {
                    return;
                }
                // Statements are edited in place; false means no cascading text was found, so
                // nothing is written.
                var sqlAltered = _sqliteSchemaUpdate.RemoveCascadingStringsFromCreateStatements(tableSchemaStatements);
                if(!sqlAltered)
                {
                    return;
                }
                // The rewritten create statements take effect only after this commit, and all
                // tables change together or not at all.
                _sqliteSchemaUpdate.OverwriteTableCreateStatements(_dbContext.DbConnection, transaction, tableSchemaStatements);

                transaction.Commit();
            }

        }
    }
}
