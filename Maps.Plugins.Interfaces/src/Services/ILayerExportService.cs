using System;
using System.Collections.Generic;
using System.Threading;

using Maps.Plugins.Interfaces.DataStructures;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Service that exports layers into an existing or new Project
    /// </summary>
    public interface ILayerExportService
    {
        /// <summary>
        /// Method to export selected layers into a old Project
        /// </summary>
        /// <param name="projectToExportTo">IProject the layer should be exported to</param>
        /// <param name="layersToExport">Layers which should be exported</param>
        /// <param name="updateProgressAction">Action to update the Progress of the Task</param>
        /// <param name="updateDescriptionAction">Action to update the Description of the Task to be done</param>
        /// <param name="cancellation">Token to cancel progress</param>
        /// <returns>Information if all Layers could be exported if not the number of Failed Layers</returns>
        ExportLayersResult ExportLayersToProject(IProject projectToExportTo, List<ILayer> layersToExport,
            Action<double> updateProgressAction, Action<string> updateDescriptionAction, CancellationToken cancellation);

        /// <summary>
        /// Method to export selected layers into a new Project
        /// </summary>
        /// <param name="projectName">Name of the Project to be saved</param>
        /// <param name="projectLocation">Location of the Project</param>
        /// <param name="layersToExport">Layers which should be exported</param>
        /// <param name="updateProgressAction">Action to update the Progress of the Task</param>
        /// <param name="updateDescriptionAction">Action to update the Description of the Task to be done</param>
        /// <param name="cancellation">Token to cancel progress</param>
        /// <param name="addToProjectHistory">If the project should be added to the history. Usually the case, but for cli this is false.</param>
        /// <returns>Information if all Layers could be exported if not the number of Failed Layers</returns>
        ExportLayersResult ExportLayersToNewProject(string projectName, string projectLocation, List<ILayer> layersToExport,
           Action<double> updateProgressAction, Action<string> updateDescriptionAction, CancellationToken cancellation, bool addToProjectHistory = true);
    }
}
