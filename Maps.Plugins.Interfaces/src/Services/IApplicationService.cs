/*
 * Exposes the host application's version numbers, mode flags, current project and application
 * state sequences to callers. Project events bracket switching to another project and saving the
 * current one, while state events report changes of the current state and sequence. Sequences are
 * registered and unregistered through AddStateSequence and RemoveStateSequence, alongside events
 * announcing added and removed sequences. Closing signals application shutdown.
 */
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Provides access to the application, its current project and its state sequences.
    /// </summary>
    public interface IApplicationService
    {
        Version Version { get; }
        Version PluginInterfaceVersion { get; }
        bool IsOfflineViewer { get; }
        bool IsOfflinePlugin { get; }
        bool IsOnline { get; }

        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;
        event EventHandler CurrentProjectWillBeSaved;
        event EventHandler CurrentProjectHasBeenSaved;

        IProject CurrentProject { get; }
        IApplicationState DefaultState { get; }
        IApplicationState CurrentState { get; }
        IApplicationStateSequence CurrentSequence { get; }
        IReadOnlyCollection<IApplicationStateSequence> AvailableSequences { get; }

        void AddStateSequence(IApplicationStateSequence sequence);
        void RemoveStateSequence(IApplicationStateSequence sequence);

        event EventHandler CurrentStateChanged;
        event EventHandler<ApplicationSequenceEventArgs> CurrentSequenceChanged;
        event EventHandler<ApplicationSequenceEventArgs> StateSequenceAdded;
        event EventHandler<ApplicationSequenceEventArgs> StateSequenceRemoved;
        event EventHandler Closing;

        /// <summary>
        /// Returns free disk space as a long; this interface does not state the unit.
        /// </summary>
        long GetAvailableDiskSpace();
        /// <summary>
        /// The type argument T selects which settings object the caller gets back.
        /// </summary>
        T GetSettings<T>();
    }
}
