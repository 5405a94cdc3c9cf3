/*
 * Provides the create root for migrations: MreTable registers a SQLite table expression with the
 * migration context and returns a builder for it.
 */
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner.Generators.SQLite;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public class SQLiteCreateExpressionRoot : CreateExpressionRoot, IMreCreateExpressionRoot
    {
        private readonly IMigrationContext currentContext;
        
        public SQLiteCreateExpressionRoot(IMigrationContext context) : base(context)
        {
            currentContext = context;
        }

        public IMreSQLiteCreateTableSyntax MreTable(string tableName)
        {
            var expression = new SQLiteCreateTableExpression { TableName = tableName };

            // The expression is added to the context before any columns exist. The builder changes
            // this same object, so columns and foreign keys chained afterwards still appear in it.
            currentContext.Expressions.Add(expression);

            return new SQLiteCreateTableExpressionBuilder(expression, currentContext);
        }
    }
}
