/*
 * Answers whether any process with the given name is running; GetProcessesByName matches names
 * given without the file extension.
 */
using System.Diagnostics;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public class DefaultProcessLocator : IProcessLocator
    {
        private static readonly DefaultProcessLocator Locator = new DefaultProcessLocator();
          public static IProcessLocator Instance => Locator;

        public bool IsProcessRunning(string executableName)
        {
            return Process.GetProcessesByName(executableName).Any();
        }
    }
}
