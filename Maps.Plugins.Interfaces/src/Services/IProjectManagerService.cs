/*
 * Exposes the known projects as a read-only observable collection and the selected projects as a
 * mutable one, plus the current project. Two events mark its change, CurrentProjectChanged and
 * CurrentProjectPostChanged.
 */
using System;
using System.Collections.ObjectModel;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProjectManagerService
    {
        ReadOnlyObservableCollection<IProjectInfo> Projects { get; }
        ObservableCollection<IProjectInfo> SelectedProjects { get; }
        IProject CurrentProject { get; }
        event EventHandler<ProjectEventArgs> CurrentProjectChanged;
        event EventHandler<ProjectEventArgs> CurrentProjectPostChanged;
    }
}
