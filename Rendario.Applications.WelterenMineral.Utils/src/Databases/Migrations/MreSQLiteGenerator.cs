/*
 * Holds the SQLite create-table format and a foreign-key clause builder for the generator.
 */
using FluentMigrator.Runner.Generators.SQLite;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public partial class MreSQLiteGenerator : SQLiteGenerator, IMreSQLiteMigrationGenerator
    {
        public string MreCreateTable => "CREATE TABLE {0} ({1} {2})";

        private readonly IForeignKey _foreignKey;

        public MreSQLiteGenerator() : base(new MreSQLiteQuoter())
        {
            // The clause builder uses the generator's own quoter, so foreign-key names are quoted
            // like the rest of the statement.
            this._foreignKey = new SQLiteForeignKey(Quoter);
        }

        protected IForeignKey ForeignKey => _foreignKey;
    }
}
