using FluentMigrator.Runner.Generators.SQLite;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    /// <summary>
    /// SQLite has no schemas: a schema named in a migration (InSchema("dbo")) is left out of the
    /// SQL, as the FluentMigrator the migrations were written for did.
    /// </summary>
    public class MreSQLiteQuoter : SQLiteQuoter
    {
        public MreSQLiteQuoter() : base(false)
        {
        }

        public override string QuoteSchemaName(string schemaName) => string.Empty;
    }

    public partial class MreSQLiteGenerator
    {
        /// <summary>
        /// CREATE TABLE with the columns followed by the table's foreign keys written inline.
        /// </summary>
        public string Generate(SQLiteCreateTableExpression expression)
        {
            var quotedTableName = Quoter.QuoteTableName(expression.TableName, expression.SchemaName);
            return string.Format(MreCreateTable, quotedTableName,
                Column.Generate(expression.Columns, quotedTableName),
                ForeignKey.Generate(expression.ForeignKeys, Column.FormatCascade));
        }
    }
}
