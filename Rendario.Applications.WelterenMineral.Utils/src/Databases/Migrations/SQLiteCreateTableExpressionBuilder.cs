/*
 * Builds SQLite create-table expressions and records foreign keys as table-level definitions on
 * the expression instead of on the column.
 */
using FluentMigrator.Builders.Create.Column;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner.Generators.SQLite;
using FluentMigrator.Model;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public class SQLiteCreateTableExpressionBuilder : CreateTableExpressionBuilder, IMreSQLiteCreateTableSyntax
    {
        private readonly SQLiteCreateTableExpression currentExpression;
        public SQLiteCreateTableExpressionBuilder(SQLiteCreateTableExpression expression, IMigrationContext context) : base(expression, context)
        {
            currentExpression = expression;
        }

        /// <summary>
        /// Needs a column defined just before it, because CurrentColumn supplies the foreign column
        /// name and is marked as a foreign key. It creates a single-column key from the current
        /// table to primaryTableName.primaryColumnName and appends it to the expression's
        /// ForeignKeys. It also sets CurrentForeignKey, so cascade options chained next apply to
        /// this key.
        /// </summary>
        public ICreateTableColumnOptionOrForeignKeyCascadeOrWithColumnSyntax SQLiteForeignKey(string foreignKeyName,
            string primaryTableSchema, string primaryTableName, string primaryColumnName)
        {
            CurrentColumn.IsForeignKey = true;

            var fk = new ForeignKeyDefinition
            {
                Name = foreignKeyName,
                PrimaryTable = primaryTableName,
                PrimaryTableSchema = primaryTableSchema,
                ForeignTable = Expression.TableName,
                ForeignTableSchema = Expression.SchemaName
            };
            fk.PrimaryColumns.Add(primaryColumnName);
            fk.ForeignColumns.Add(CurrentColumn.Name);

            currentExpression.ForeignKeys.Add(fk);

            CurrentForeignKey = fk;

            return this;
        }
    }
}
