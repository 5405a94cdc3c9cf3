/*
 * Asynchronously reports the bytes free to the user and the total bytes for a path.
 */
namespace Core.Shared.Utilities.Interfaces.FileAndDisk
{
    using System.Threading.Tasks;

    public interface IFreeSpaceProvider
    {
        Task<(ulong FreeBytesAvailableToUser, ulong TotalNumberOfBytes)> GetFreeSpaceAsync(string path);
    }
}
