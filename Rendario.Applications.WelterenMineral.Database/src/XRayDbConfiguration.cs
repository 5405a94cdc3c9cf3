/*
 * Configures Entity Framework 6 to use SQLite under two invariant names, the plain ADO.NET
 * provider and its EF6 variant, with both names served by the same provider services. It also
 * writes matching rows into the provider table that DbProviderFactories keeps internally, so
 * lookups by either name resolve without configuration file entries. Non-public members of both
 * libraries are reached through reflection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Reflection;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class XRayDbConfiguration : DbConfiguration
    {
        private const string SqLite = "System.Data.SQLite";
        private const string SqLiteEf6 = "System.Data.SQLite.EF6";

        /// <summary>
        /// The table is read once, when the type initialises, through the non-public static
        /// GetProviderTable. If that method is absent, the type cannot initialise.
        /// </summary>
        private static readonly DataTable ProviderTable = (DataTable)typeof(DbProviderFactories).GetMethod("GetProviderTable", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, BindingFlags.Static | BindingFlags.NonPublic, null, null, null);

        public static string ProviderInvariant => SqLiteEf6;

        public XRayDbConfiguration()
        {
            // Locking on the Type object keeps two constructors from editing the shared provider
            // table at the same time.
            lock (GetType())
            {
                SetProviderFactory(
                    providerInvariantName: SqLite,
                    providerFactory: SQLiteFactory.Instance);
                SetProviderFactory(
                    providerInvariantName: SqLiteEf6,
                    providerFactory: SQLiteProviderFactory.Instance);

                // The provider services instance is a non-public static field, so it is read by
                // reflection, and one instance serves both names.
                var providerServices = (DbProviderServices)Type.GetType("System.Data.SQLite.EF6.SQLiteProviderServices, System.Data.SQLite.EF6").GetField("Instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

                SetProviderServices(SqLite, providerServices);
                SetProviderServices(SqLiteEf6, providerServices);
                RegisterAdoNetProviders();
            }
        }

        private static void RegisterAdoNetProviders()
        {
            // System.Data.SQLite (plain ADO.Net provider)
            var row = ProviderTable.NewRow();
            row["Name"] = "SQLite Data Provider";
            row["Description"] = ".Net Framework Data Provider for SQLite";
            row["InvariantName"] = SqLite;
            row["AssemblyQualifiedName"] = typeof(SQLiteFactory).AssemblyQualifiedName;

            // Rows.Find searches the table's primary key. Removing a row that is already present
            // lets each construction re-add the entry without a duplicate key.
            var existingRow = ProviderTable.Rows.Find(SqLite);
            if (existingRow != null)
                ProviderTable.Rows.Remove(existingRow);

            ProviderTable.Rows.Add(row);

            row = ProviderTable.NewRow();
            row["Name"] = "SQLite Data Provider (Entity Framework 6)";
            row["Description"] = ".NET Framework Data Provider for SQLite (Entity Framework 6)";
            row["InvariantName"] = SqLiteEf6;
            row["AssemblyQualifiedName"] = typeof(SQLiteProviderFactory).AssemblyQualifiedName;

            existingRow = ProviderTable.Rows.Find(SqLiteEf6);
            if (existingRow != null)
                ProviderTable.Rows.Remove(existingRow);

            ProviderTable.Rows.Add(row);
        }
    }
}
