namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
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
