/*
 * Extends the migration generator with an overload that turns a SQLiteCreateTableExpression into
 * SQL.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public interface IMreSQLiteMigrationGenerator : IMigrationGenerator
    {
        string Generate(SQLiteCreateTableExpression expression);
    }
}
