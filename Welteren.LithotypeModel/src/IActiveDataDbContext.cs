/*
 * A data context contract that also reports whether data is available.
 */
namespace Welteren.LithotypeModel
{
    public interface IActiveDataDbContext : IDataDbContext
    {
        bool DataAvailable { get; }
    }
}
