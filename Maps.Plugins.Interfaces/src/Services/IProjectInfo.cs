/*
 * Describes a project by Guid, display name, description and file system location.
 */
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProjectInfo
    {
        Guid Guid { get; }
        string DisplayName { get; }
        string Description { get; }
        string FileSystemLocation { get; }
    }
}
