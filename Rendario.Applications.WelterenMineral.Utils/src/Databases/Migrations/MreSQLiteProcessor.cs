/*
 * Adapts FluentMigrator's SQLiteProcessor so it runs on a connection the caller supplies, and lets
 * it process the SQLite create-table expressions built in this namespace.
 */
using System;
using System.Data;
using FluentMigrator;
using FluentMigrator.Expressions;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Processors;
using FluentMigrator.Runner.Processors.SQLite;
using FluentMigrator.Runner.Generators.SQLite;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    public class MreSQLiteProcessor : SQLiteProcessor
    {
        /// <summary>
        /// Kept under its interface type, so Process can reach the Generate overload for
        /// SQLiteCreateTableExpression.
        /// </summary>
        private readonly IMreSQLiteMigrationGenerator sqliteGenerator;
        
        /// <summary>
        /// Converts announcer-style arguments into what the base constructor expects. Log output
        /// goes to the announcer. The processor options copy PreviewOnly, ProviderSwitches and the
        /// connection's string, and turn Timeout in seconds into a TimeSpan, so 30 becomes 30
        /// seconds and an unset timeout stays null. The factory must be a SQLiteDbFactory and the
        /// generator a SQLiteGenerator, or the casts throw.
        /// </summary>
        public MreSQLiteProcessor(IDbConnection connection, IMreSQLiteMigrationGenerator generator, IAnnouncer announcer, IMigrationProcessorOptions options, IDbFactory factory) 
            : base((SQLiteDbFactory)factory, (SQLiteGenerator)generator,
                new Logger<SQLiteProcessor>(new LoggerFactory(new[] { new AnnouncerLoggerProvider(announcer) })),
                new OptionsManager<ProcessorOptions>(new OptionsFactory<ProcessorOptions>(
                    new[] { new ConfigureOptions<ProcessorOptions>(o => { o.PreviewOnly = options.PreviewOnly; o.ProviderSwitches = options.ProviderSwitches; o.ConnectionString = connection.ConnectionString; o.Timeout = options.Timeout.HasValue ? TimeSpan.FromSeconds(options.Timeout.Value) : (TimeSpan?)null; }) },
                    new IPostConfigureOptions<ProcessorOptions>[0])),
                new ConnectionStringAccessor(connection.ConnectionString), null, new SQLiteQuoter(false))
        {
            this.sqliteGenerator = generator;
            // The caller's connection (and its transaction) is used instead of one the base would open.
            Connection = connection;
        }

        /// <summary>
        /// Supplies the base constructor with a fixed connection string instead of one read from
        /// configuration.
        /// </summary>
        private class ConnectionStringAccessor : IConnectionStringAccessor
        {
            public ConnectionStringAccessor(string connectionString) { ConnectionString = connectionString; }
            public string ConnectionString { get; }
        }

        /// <summary>
        /// A SQLite-specific expression becomes SQL through the stored generator and runs through
        /// Process(string). Every other create-table expression goes to the base handling.
        /// </summary>
        public override void Process(CreateTableExpression expression)
        {
            if (expression is SQLiteCreateTableExpression sqliteCreateExpression)
            {
                this.Process(sqliteGenerator.Generate(sqliteCreateExpression));
            }
            else
            {
                base.Process(expression);
            }
        }
    }
}
