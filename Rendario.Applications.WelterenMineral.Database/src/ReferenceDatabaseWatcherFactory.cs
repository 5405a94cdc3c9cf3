using System;
using System.IO;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// Builds file watchers for the reference database file.
    /// </summary>
    public class ReferenceDatabaseWatcherFactory
    {
        /// <summary>
        /// Creates a <see cref="FileSystemWatcher"/> that monitors the modification of the master reference database,
        /// meaning it will watch changes to the reference database file.
        ///
        /// This function uses the <see cref="Action"/> <paramref name="runOnModified"/> as a callback for when the
        /// file is modified.
        /// </summary>
        /// <param name="runOnModified">The <see cref="Action"/> to run when the reference database file has been modified.</param>
        /// <returns><see cref="FileSystemWatcher"/> for the reference database file, or null if its path could not be determined.</returns>
        public static FileSystemWatcher CreateMreDatabaseWatcher(Action runOnModified)
        {
            FileSystemWatcher watcher = null;
            // Both parts come from the same reference path; if either is null or empty, no watcher
            // is made.
            var path = Path.GetDirectoryName(DataLocation.GetReferenceDbFilePath());
            var filter = Path.GetFileName(DataLocation.GetReferenceDbFilePath());

            if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(filter))
            {
                watcher = new FileSystemWatcher(path, filter);

                // Changed can fire several times for a single save, so runOnModified must handle
                // being called again.
                watcher.Changed += (sender, args) => runOnModified();
                // The caller owns the returned watcher and must dispose it to stop the callbacks.
                watcher.EnableRaisingEvents = true;
            }

            return watcher;
        }
    }
}
