/*
 * A contract exposing the classification and mineral sets of an Entity Framework context.
 */
using System.Data.Entity;

namespace Welteren.LithotypeModel
{
    public interface IDataDbContext
    {
        DbSet<Classification> Classifications { get; }
        DbSet<Mineral> Minerals { get; }
    }
}
