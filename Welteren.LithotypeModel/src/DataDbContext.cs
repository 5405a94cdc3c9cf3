/*
 * Entity Framework context over a connection the caller supplies. It exposes classification and
 * mineral sets, and contextOwnsConnection decides whether disposing the context also closes the
 * connection.
 */
using System.Data.Common;
using System.Data.Entity;

namespace Welteren.LithotypeModel
{
    public class DataDbContext : System.Data.Entity.DbContext, IDataDbContext
    {
        public DbSet<Classification> Classifications { get; set; }

        public DbSet<Mineral> Minerals { get; set; }

        /// <summary>
        /// Static creation method matching the constructor's signature, so it can be passed as a
        /// delegate.
        /// </summary>
        public static DataDbContext Factory(DbConnection connection, bool contextOwnsConnection)
        {
            return new DataDbContext(connection, contextOwnsConnection);
        }

        public DataDbContext(DbConnection connection, bool contextOwnsConnection) : base(connection, contextOwnsConnection)
        { }
    }
}
