using System;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenAppLib
{
    /// <summary>
    /// Bundles a running migration with the context factory and tile layer needed to check its
    /// outcome afterwards. Disposing it releases nothing: none of the three held objects is
    /// disposed here.
    /// </summary>
    public sealed class EdsLayerMigration : IDisposable
    {
        /// <summary>
        /// Task awaitable to see if migration is completed successfully or requires a rerun
        /// </summary>
        public Task MigrationTask { get; }

        /// <summary>
        /// For validating in the same context if the maps tile layer was migrated
        /// </summary>
        public IXRayDbContextFactory XrayDbContextFactory { get; }

        /// <summary>
        /// When migrated - something to look up based on this guid to see if it was migrated
        /// </summary>
        public TileLayer MapsTileLayer { get; }

        public EdsLayerMigration(Task migrationTask,
                                 IXRayDbContextFactory xrayDbContextFactory,
                                 TileLayer mapsTileLayer)
        {
            MigrationTask = migrationTask;
            XrayDbContextFactory = xrayDbContextFactory;
            MapsTileLayer = mapsTileLayer;
        }

        /// <summary>
        /// Empty on purpose; the task and factory stay owned by whoever created them.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
