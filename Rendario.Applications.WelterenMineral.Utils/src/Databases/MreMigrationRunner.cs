using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Logging;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator.Runner.Processors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public class MreMigrationRunner : MigrationRunner
    {
        /// <summary>
        /// Static, so it is shared by every runner. Lists are keyed by connection string.
        /// </summary>
        private static ConcurrentDictionary<string, List<IMreMigration>> OutOfTransactionMigrations { get; set; }

        private SQLiteConnection _connection;
        /// <summary>
        /// Handed to each IMreMigration before its Up step. The caller must set it before
        /// migrating.
        /// </summary>
        public SQLiteTransaction Transaction;

        public MreMigrationRunner(Assembly assembly, SQLiteConnection connection, IRunnerContext runnerContext, IMigrationProcessor processor)
            : this(CreateServices(assembly, connection, runnerContext, processor), processor)
        {
            // Each new runner replaces the shared dictionary. Registrations made before a runner
            // is constructed are discarded, and AddOutOfTransactionMigration needs a runner to
            // have been constructed first.
            OutOfTransactionMigrations = new ConcurrentDictionary<string, List<IMreMigration>>();
            _connection = connection;
        }

        /// <summary>
        /// Resolves every base dependency from the service provider. It then stores this runner in
        /// the RunnerHolder, so resolving IMigrationRunner from the same provider returns this
        /// instance.
        /// </summary>
        private MreMigrationRunner(IServiceProvider services, IMigrationProcessor processor)
            : base(services.GetRequiredService<IOptions<RunnerOptions>>(), services.GetRequiredService<IOptionsSnapshot<ProcessorOptions>>(),
                services.GetRequiredService<IProfileLoader>(), services.GetRequiredService<IProcessorAccessor>(),
                services.GetRequiredService<IMaintenanceLoader>(), services.GetRequiredService<IMigrationInformationLoader>(),
                services.GetRequiredService<ILogger<MigrationRunner>>(), services.GetRequiredService<IStopWatch>(),
                services.GetRequiredService<IMigrationRunnerConventionsAccessor>(), services.GetRequiredService<IAssemblySource>(),
                services.GetRequiredService<MigrationValidator>(), services,
                new MigrationScopeHandler(processor, services.GetRequiredService<IOptionsSnapshot<ProcessorOptions>>().Value))
        {
            services.GetRequiredService<RunnerHolder>().Runner = this;
        }

        /// <summary>
        /// The services the runner is built from: the migrations of the assembly in the context's
        /// namespace, run by the given processor on the given connection.
        /// </summary>
        private static IServiceProvider CreateServices(Assembly assembly, SQLiteConnection connection, IRunnerContext runnerContext, IMigrationProcessor processor)
        {
            // The scoped IProcessorAccessor is registered after ConfigureRunner, so it takes
            // precedence and migrations run on the processor passed in.
            return new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(connection.ConnectionString).ScanIn(assembly).For.Migrations())
                .Configure<TypeFilterOptions>(o => { o.Namespace = runnerContext.Namespace; o.NestedNamespaces = runnerContext.NestedNamespaces; })
                .AddLogging(lb => lb.AddProvider(new AnnouncerLoggerProvider(runnerContext.Announcer)))
                .AddScoped<IProcessorAccessor>(_ => new ProcessorAccessor(processor))
                .AddSingleton<RunnerHolder>()
                .AddScoped<IMigrationRunner>(sp => sp.GetRequiredService<RunnerHolder>().Runner)
                .BuildServiceProvider();
        }

        /// <summary>
        /// Breaks the cycle between the runner and the services it is built from. The singleton is
        /// empty until the private constructor fills it.
        /// </summary>
        private class RunnerHolder
        {
            public IMigrationRunner Runner { get; set; }
        }

        private class ProcessorAccessor : IProcessorAccessor
        {
            public ProcessorAccessor(IMigrationProcessor processor) { Processor = processor; }
            public IMigrationProcessor Processor { get; }
        }

        public static void AddOutOfTransactionMigration(string connection, IMreMigration migration)
        {
            // The first call for a connection creates its list, and later calls append to the same
            // list. The key must equal the runner connection's ConnectionString for
            // MigrateOutOfTransaction to find it.
            OutOfTransactionMigrations.AddOrUpdate(connection,
                new List<IMreMigration> {migration},
                (key, migrations) =>
                {
                    migrations.Add(migration);
                    return migrations;
                });
        }

        /// <summary>
        /// Only Up steps receive the transaction. Other migrations pass straight to the base.
        /// </summary>
        public override void ApplyMigrationUp(IMigrationInfo migrationInfo, bool useTransaction)
        {
            if (migrationInfo.Migration is IMreMigration mreMigration)
            {
                mreMigration.Transaction = Transaction;
            }
            base.ApplyMigrationUp(migrationInfo, useTransaction);
        }

        /// <summary>
        /// Runs the registered migrations on the runner's connection in registration order, and
        /// does nothing when none are registered. The list is not cleared, so a second call runs
        /// them again.
        /// </summary>
        public void MigrateOutOfTransaction()
        {
            if (OutOfTransactionMigrations.TryGetValue(_connection.ConnectionString, out List<IMreMigration> migrations))
            {
                foreach (var migration in migrations)
                {
                    migration.OutOfTransactionMigration(_connection);
                }
            }
        }
    }
}
