/*
 * Extends the FluentMigrator create root with MreTable, which returns a table builder that can
 * declare named SQLite foreign keys.
 */
using FluentMigrator.Builders.Create;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public interface IMreCreateExpressionRoot : ICreateExpressionRoot
    {
        IMreSQLiteCreateTableSyntax MreTable(string tableName);
    }
}
