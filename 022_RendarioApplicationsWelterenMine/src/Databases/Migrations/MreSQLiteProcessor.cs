using System.Data;
using FluentMigrator;
using FluentMigrator.Expressions;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Processors;
using FluentMigrator.Runner.Processors.SQLite;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    /// <summary>
    /// SQLite processor that sends the extended create-table expression to the custom generator.
    /// </summary>
    public class MreSQLiteProcessor : SQLiteProcessor
    {
        private readonly IMreSQLiteMigrationGenerator sqliteGenerator;
        
        public MreSQLiteProcessor(IDbConnection connection, IMreSQLiteMigrationGenerator generator, IAnnouncer announcer, IMigrationProcessorOptions options, IDbFactory factory) 
            : base(connection, generator, announcer, options, factory)
        {
            this.sqliteGenerator = generator;
        }

        /// <summary>
        /// Overrides the general overload because dispatch is by static type; the runtime check
        /// picks up the subclass.
        /// </summary>
        public override void Process(CreateTableExpression expression)
        {
            if (expression is SQLiteCreateTableExpression sqliteCreateExpression)
            {
                // Runs the SQL string that the custom generator returns.
                this.Process(sqliteGenerator.Generate(sqliteCreateExpression));
            }
            else
            {
                base.Process(expression);
            }
        }
    }
}
