/*
 * Exposes the classification and mineral sets of whichever data context the locator currently
 * holds, so one long-lived object can stand in for a context that may change underneath it.
 */
using System.Data.Entity;
using Rendario.Applications.WelterenMineral.Utils.Bootstrap;

namespace Welteren.LithotypeModel
{
    public class ActiveDataDbContext : IActiveDataDbContext, IDataDbContext
    {
        private readonly ThreadStaticServiceLocator<IDataDbContext> _dbContextLocator;
        public ActiveDataDbContext(ThreadStaticServiceLocator<IDataDbContext> dbContextLocator)
        {
            _dbContextLocator = dbContextLocator;
        }

        public bool DataAvailable { get { return _dbContextLocator.Available; } }

        /// <summary>
        /// Each property read goes back to the locator's Current, so nothing is cached here and the
        /// set returned can differ between two reads.
        /// </summary>
        public DbSet<Classification> Classifications => _dbContextLocator.Current.Classifications;

        public DbSet<Mineral> Minerals => _dbContextLocator.Current.Minerals;
    }
}
