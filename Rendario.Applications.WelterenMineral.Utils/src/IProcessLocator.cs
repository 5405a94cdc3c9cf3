/*
 * Declares a check of whether a process with a given executable name is running.
 */
namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface IProcessLocator
    {
        bool IsProcessRunning(string executableName);
    }
}
