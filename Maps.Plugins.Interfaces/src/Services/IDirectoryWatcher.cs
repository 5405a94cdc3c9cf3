/*
 * Exposes the watched directory path and raises events carrying the path string of each created or
 * deleted file.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDirectoryWatcher
    {
        string DirectoryPath { get; }

        event EventHandler<EventArgs<string>> FileCreated;
        event EventHandler<EventArgs<string>> FileDeleted;
    }
}
