/*
 * Lets a FluentMigrator create-table chain add a SQLite foreign key on the column just declared.
 * Each overload hands its arguments to SQLiteForeignKey on an IMreSQLiteCreateTableSyntax builder,
 * and the three-argument ones pass a null primary table schema.
 */
using FluentMigrator.Builders.Create.Table;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// SQLiteForeignKey for the column just declared anywhere in an MreTable chain (the builder
    /// returns itself from each column option), and without a primary table schema.
    /// </summary>
    public static class SQLiteForeignKeyExtensions
    {
        public static ICreateTableColumnOptionOrForeignKeyCascadeOrWithColumnSyntax SQLiteForeignKey(this ICreateTableColumnOptionOrWithColumnSyntax syntax,
            string foreignKeyName, string primaryTableSchema, string primaryTableName, string primaryColumnName)
        {
            // The cast throws InvalidCastException unless the chain was started by a builder that
            // implements IMreSQLiteCreateTableSyntax.
            return ((IMreSQLiteCreateTableSyntax)syntax).SQLiteForeignKey(foreignKeyName, primaryTableSchema, primaryTableName, primaryColumnName);
        }

        public static ICreateTableColumnOptionOrForeignKeyCascadeOrWithColumnSyntax SQLiteForeignKey(this ICreateTableColumnOptionOrWithColumnSyntax syntax,
            string foreignKeyName, string referencedTable, string primaryColumns)
        {
            // For example SQLiteForeignKey("FK_Tile", "AcquisitionTile", "Id") passes ("FK_Tile",
            // null, "AcquisitionTile", "Id") on.
            return ((IMreSQLiteCreateTableSyntax)syntax).SQLiteForeignKey(foreignKeyName, null, referencedTable, primaryColumns);
        }

        /// <summary>
        /// Taken when the chain is already typed as IMreSQLiteCreateTableSyntax, so no cast is
        /// needed.
        /// </summary>
        public static ICreateTableColumnOptionOrForeignKeyCascadeOrWithColumnSyntax SQLiteForeignKey(this IMreSQLiteCreateTableSyntax syntax,
            string foreignKeyName, string referencedTable, string primaryColumns)
        {
            return syntax.SQLiteForeignKey(foreignKeyName, null, referencedTable, primaryColumns);
        }
    }
}
