using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// This interface provides access to an application state sequence. A sequence is a collection of states, typically 
    /// ranging from initialization to completion of a certain task which could reach from calibrating a devices to launching
    /// a tile cut production.
    /// </summary>
    /// <remarks>
    /// IMPORTANT: This interface explicitly does not offer any API to find out whether a sequence is valid and hence can
    /// daclared as started. This would either mean that such information has to be complemented in the state, which would
    /// make a relatively complex structure even more complex - or that this class would have to be derived to a 
    /// ValidatableApplicationStateSequence which would affectively double the amount of sequence types. Hence the decision
    /// was made that plugins which are interested in knwoing whether a sequence is ready to start - could leverage the 
    /// available ApplicationState API to learn about the state of such sequences.
    /// </remarks>
    public interface IApplicationStateSequence
    {
        /// <summary>
        /// Gets the command used to request the start of this sequence 
        /// </summary>
        System.Windows.Input.ICommand RequestStart { get; }

        /// <summary>
        /// Gets the list of states belonging to this sequence. This list has to be completely assembled prior to
        /// requesting the sequence to start. It must not be modified manually, + but set through an overloaded
        /// constructor of the actual ApplicationStateSequences.
        /// </summary>
        IList<IApplicationState> States { get; }

        /// <summary>
        /// This event notifies listeners that the sequence is about to start. All interested parties should at that 
        /// point be ready to start since the UI might be hidden after this event has been fired.
        /// </summary>
        event EventHandler<ApplicationDataEventArgs> WantsToStart;
    }
}
