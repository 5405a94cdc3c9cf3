using System;

using Rendario.Applications.Functions.Autofunctions;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    /// <summary>
    /// A startable and stoppable autofunction. Its outcome is reported through the events below.
    /// </summary>
    internal interface IAutoFunction
    {
        /// <summary>
        /// Identifies which autofunction this is. Each implementation sets it in its constructor.
        /// </summary>
        AutofunctionId Id { get; }

        /// <summary>
        /// Start the function.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the function that is running.
        /// </summary>
        void Stop();

        /// <summary>
        /// Event for when the function has been started successfully.
        /// </summary>
        event EventHandler<EventArgs> Started;

        /// <summary>
        /// Event for when the function has been stopped successfully.
        /// </summary>
        event EventHandler<EventArgs> Stopped;

        /// <summary>
        /// Event for when the function was stopped because of an error.
        /// </summary>
        event EventHandler<EventArgs<string>> Failed;

        /// <summary>
        /// Event for when the task finished successfully.
        /// </summary>
        event EventHandler<EventArgs> Succeeded;
    }
}
