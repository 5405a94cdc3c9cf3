/*
 * Remembers in memory which migration behaviour types have already run against which database. The
 * outer map is keyed by the lowercased connection string and the inner one by the behaviour's
 * runtime type; only the presence of an inner key matters, and the stored bool is never read.
 * MigrationAlreadyRun must be called before AfterMigrationRun for the same database, because it is
 * what creates the inner map.
 */
using System;
using System.Collections.Concurrent;

namespace Rendario.Applications.WelterenMineral.Utils.Databases
{
    public sealed class MigratedDatabaseCacheManager : IMigratedDatabaseCache
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<Type, bool>> _fullyMigratedDatabases = new ConcurrentDictionary<string, ConcurrentDictionary<Type, bool>>();

        private static string GetMasterKey(string dbConnectionString)
        {
            //Databases have different names with case insensitive path so convert to lowercase
            return dbConnectionString.ToLower();
        }

        private static Type GetSecondaryKey(IMigrationBehaviour migrator)
        {
            // Keyed by class, so two instances of the same behaviour class count as one for a
            // given database.
            return migrator.GetType();
        }

        private static Tuple<string, Type> GetKeys(string dbConnectionString, IMigrationBehaviour migrator)
        {
            return Tuple.Create(GetMasterKey(dbConnectionString), GetSecondaryKey(migrator));
        }

        public bool MigrationAlreadyRun(string dbConnectionString, IMigrationBehaviour migrator)
        {
            var keys = GetKeys(dbConnectionString, migrator);
            var masterKey = keys.Item1;
            var secondaryKey = keys.Item2;
            bool _;
            // GetOrAdd leaves an empty inner map behind for a database not seen before, which
            // AfterMigrationRun depends on.
            return _fullyMigratedDatabases.GetOrAdd(masterKey, new ConcurrentDictionary<Type, bool>()).TryGetValue(secondaryKey, out _);
        }

        public void AfterMigrationRun(string dbConnectionString, IMigrationBehaviour migrator)
        {
            var keys = GetKeys(dbConnectionString, migrator);
            var masterKey = keys.Item1;
            var secondaryKey = keys.Item2;

            ConcurrentDictionary<Type, bool> subdictionary;
            if (!_fullyMigratedDatabases.TryGetValue(masterKey, out subdictionary))
            {
                // Raised when no inner map exists, for example after ResetMigrationRun between the
                // check and the record, or when the check was never made.
                throw new Exception($"The database cache should have the key for {dbConnectionString} and {migrator} but wasn't present. Did you call this function directly?");
            }
            subdictionary.TryAdd(secondaryKey, true);
        }

        public void ResetMigrationRun(string dbConnectionString)
        {
            var masterKey = GetMasterKey(dbConnectionString);
            ConcurrentDictionary<Type, bool> _;
            // Drops the records of every behaviour type for that database at once.
            _fullyMigratedDatabases.TryRemove(masterKey, out _);
        }

        /// <summary>
        /// For unit tests only
        /// </summary>
        public void ResetAll()
        {
            _fullyMigratedDatabases.Clear();
        }
    }
}
