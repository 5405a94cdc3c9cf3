using Maps.Common.PerseusBase;
using System.Collections.Generic;


namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// This service assists in the handling of background tasks. The application is responsible to control the maximum available resources for these tasks.
    /// </summary>
    public interface IJobTaskService
    {
        /// <summary>
        /// Creates a new task.
        /// </summary>
        /// <returns>The instance to the new task created.</returns>
        IJobTask CreateTask();

        /// <summary>
        /// Add the given task to the given layer as a background task.
        /// </summary>
        /// <param name="layer">The layer to which the <paramref name="task"/> needs to be associated.</param>
        /// <param name="task">The task to be added as a background task for the provided layer.</param>
        void AddBackgroundLayerTask(ILayer layer, IJobTask task);

        /// <summary>
        /// Removes the provided task from its associated layer.
        /// </summary>
        /// <param name="task">Task which needs to be removed from its respective layer.</param>
        void RemoveBackgroundTask(IJobTask task);

        /// <summary>
        ///  Get list of background tasks currently added to a given layer.
        /// </summary>
        /// <param name="layer">The layer which needs be queried.</param>
        /// <returns>ist of background tasks currently added to the given layer or empty list.</returns>
        IList<IJobTask> GetBackgroundLayerTasks(ILayer layer);
    }
}
