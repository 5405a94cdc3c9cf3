using System;

namespace Core.Shared.Utilities.Dispose
{
    /// <summary>
    /// Invokes an action when the class is disposed.
    /// </summary>
    public sealed class DisposableAction : DisposableObjectBase
    {
        /// <summary>
        /// Gets the undo action.
        /// </summary>
        private Action UndoAction { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableAction"/> class.
        /// </summary>
        /// <param name="doAction">The do action.</param>
        /// <param name="undoAction">The undo action.</param>
        public DisposableAction(Action doAction, Action undoAction)
        {
            // Stored before doAction runs. If doAction throws, construction fails and the undo
            // action never runs.
            UndoAction = undoAction;
            doAction();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DisposableAction" /> class.
        /// </summary>
        /// <param name="undoAction">The undo action.</param>
        public DisposableAction(Action undoAction)
        {
            UndoAction = undoAction;
        }

        /// <inheritdoc />
        /// <summary>
        /// Invokes the undo action and calls the Dispose of the base class.
        /// </summary>
        /// <param name="disposing">The disposing.</param>
        protected override void Dispose(bool disposing)
        {
            // This guard makes the undo action run at most once.
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Runs only on an explicit Dispose, never from the finalizer.
                UndoAction();
            }

            // Dispose the base object
            base.Dispose(disposing);
        }
    }
}
