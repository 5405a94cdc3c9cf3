/*
 * Creates a watcher for the directory at the given full path.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public interface IDirectoryWatcherService
    {
        IDirectoryWatcher CreateWatcher(string directoryFullPath);
    }
}
