using Core.Shared.Utilities.Interfaces.Dispatcher;
using System;
using System.Threading;
// ReSharper disable InconsistentNaming

namespace Core.Shared.Utilities.Dispatcher
{
    /// <summary>
    /// Represents a dispatcher item for a certain action.
    /// </summary>
    public sealed class ActionDispatcherItem : DispatcherItem
    {
        /// <summary>
        /// Gets the action.
        /// </summary>
        /// <value>
        /// The action.
        /// </value>
        public Action Action { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionDispatcherItem" /> class.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="priority">The priority.</param>
        /// <param name="context">Message describing the context of this invocation.</param>
        /// <param name="isPost">if set to <c>true</c> [is post].</param>
        /// <param name="invokedEvent">The invoked event.</param>
        public ActionDispatcherItem(Action action, DispatcherPriority priority = DispatcherPriority.Normal, string context = null, bool isPost = false, ManualResetEventSlim invokedEvent = null) 
            : base(priority, context, isPost, invokedEvent)
        {
            Action = action;
        }

        /// <inheritdoc />
        /// <summary>
        /// Calls the action method.
        /// </summary>
        protected override void InvokeConcrete()
        {
            // Exceptions from the action propagate to whatever calls InvokeConcrete.
            Action();
        }

        /// <inheritdoc />
        /// <summary>
        /// Returns a <see cref="T:System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Target is null for static methods and prints as empty. For a lambda, Target is its
            // closure object, and Method is the generated method's signature.
            return $"{Action.Method} {Action.Target}";
        }
    }
}
