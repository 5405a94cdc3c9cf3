using System;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;

namespace TemApp.OneOmp.Generic.Pillar
{
    /// <summary>
    /// Stands in for an absent monochromator. StateChanged never fires, and reading State throws
    /// MonochromatorException.
    /// </summary>
    public sealed class UnAvailableMonochromator : IMonochromator, IMonochromatorEvents
    {
        private const string MonochromatorNotAvailableMessage = "Monochromator is not available.";

        /// <summary>
        /// Event raised when state changes on monochromator
        /// </summary>
        public event Action<MonochromatorState> StateChanged = delegate { };

        /// <summary>
        /// Gets events
        /// </summary>
        public IMonochromatorEvents Events => this;

        /// <summary>
        /// Gets monochromator state
        /// </summary>
        public MonochromatorState State => throw new MonochromatorException(MonochromatorNotAvailableMessage);
    }
}
