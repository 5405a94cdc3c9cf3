/*
 * Adds SQLiteForeignKey to the FluentMigrator create-table syntax. It attaches a named foreign
 * key, referencing one primary column, to the column most recently defined.
 */
using FluentMigrator.Builders.Create.Column;
using FluentMigrator.Builders.Create.Table;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public interface IMreSQLiteCreateTableSyntax : ICreateTableWithColumnOrSchemaOrDescriptionSyntax
    {
        ICreateTableColumnOptionOrForeignKeyCascadeOrWithColumnSyntax SQLiteForeignKey(string foreignKeyName, string primaryTableSchema, string primaryTableName, string primaryColumnName);
    }
}
