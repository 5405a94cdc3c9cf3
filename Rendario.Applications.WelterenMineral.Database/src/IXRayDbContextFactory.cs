using System;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// How a context uses its database: ReadOnly contexts share the read lock and cannot save;
    /// the others take the write lock, and only Write saves changes.
    /// </summary>
    public enum DbConnectMode
    {
        ReadOnly,
        Write,
        WriterAndReader = Write,
        ReadWrite = Write,
        Open = Write,
        ReadonlyNotMigrationSafe = ReadOnly,
        WriteReadData = Write,
        ReadWriteAllowMigration = Write
    }

    public delegate void DataMigrationChange();

    public delegate void ConnectionRetryEvent(TimeSpan retryInterval);

    public delegate void ConnectionSucceededEvent();

    /// <summary>
    /// Opens contexts on one database file, migrating it first when asked.
    /// </summary>
    public interface IXRayDbContextFactory
    {
        event DataMigrationChange OnStartDataMigration;
        event DataMigrationChange OnEndDataMigration;
        event ConnectionRetryEvent OnConnectionRetry;
        event ConnectionSucceededEvent OnConnectionSucceeded;
        event EventHandler<MigrationEventArgs> MigrationIsAboutToHappen;

        bool DatabaseFileExists { get; }
        string DatabaseFilePath { get; }

        void MigrateToLatest();
        IXRayDbContext Connect(DbConnectMode connectMode);
        IXRayDbContext Connect(DbConnectMode connectMode, out SQLiteConnection sqliteConnection);
        SQLiteConnection ConnectRaw(DbConnectMode connectMode);
        void ClearAllResultsAndRunInitialMigration();
    }

    /// <summary>
    /// The factory for the mineral reference database.
    /// </summary>
    public interface IMineralReferenceDbContextFactory : IXRayDbContextFactory
    {
    }

    /// <summary>
    /// Creates one context factory per measurement folder.
    /// </summary>
    public interface IXRayDbContextFactoryFactory
    {
        string DefaultDatabaseFilename { get; }
        IXRayDbContextFactory CreateFactoryForMeasurementDb(string dataDirectory, RetryStrategySettings retryStrategySettings = null);
        IXRayDbContextFactory CreateFactoryForEmptyMeasurementDb(string dataDirectory, RetryStrategySettings retryStrategySettings = null);
        IXRayDbContextFactory Create(string dataDirectory);
    }

    /// <summary>
    /// Data changes run on a context after the schema migrations.
    /// </summary>
    public interface ILogicMigration
    {
        void RunMigration(IXRayDbContext dbContext);
    }

    /// <summary>
    /// Holds the cross-process file locks on the open reference and measurement databases.
    /// </summary>
    public interface IDatabaseLocking : IDisposable
    {
        void AddMineralReferenceDatabase(string dbFilename);
        void AddXrayDatabase(string dbFilename);
        string RemoveExistingXrayDatabaseLocks();
    }
}
