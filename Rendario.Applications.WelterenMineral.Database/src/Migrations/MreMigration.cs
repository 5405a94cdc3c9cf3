using System.Data.SQLite;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// Base of the database's migrations: runs in the runner's shared transaction, creates tables
    /// with inline SQLite foreign keys (MreCreate) and can do work outside the transaction.
    /// </summary>
    public abstract class MreMigration : Migration, IMreMigration
    {
        private IMigrationContext _context;

        public SQLiteTransaction Transaction { get; set; }

        public IMreCreateExpressionRoot MreCreate => new SQLiteCreateExpressionRoot(_context);

        public override void GetUpExpressions(IMigrationContext context)
        {
            _context = context;
            base.GetUpExpressions(context);
        }

        /// <summary>
        /// Registers the migration for OutOfTransactionMigration; a migration that overrides Up
        /// calls this only when it has work to do outside the transaction.
        /// </summary>
        public override void Up()
        {
            MreMigrationRunner.AddOutOfTransactionMigration(ConnectionString, this);
        }

        public override void Down()
        {
        }

        public virtual void OutOfTransactionMigration(SQLiteConnection connection)
        {
        }
    }
}
