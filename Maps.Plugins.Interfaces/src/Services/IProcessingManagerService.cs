/*
 * Defines the processing manager, which queues tasks for tile layers and groups them into task
 * groups. Callers enqueue with TryEnqueueTask, track progress through the task and group events,
 * and abort single tasks, lists of tasks or whole groups. IsAvailable and IsLoading, each with its
 * own change event, tell whether the service can be used and whether it is still loading;
 * TasksLoaded delivers the loaded tasks.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.DataStructures;
using BraroTec.ProcessingService.TaskDefinitions.Enums;
using BraroTec.ProcessingService.TaskDefinitions.Events;

namespace Maps.Plugins.Interfaces.Services
{
	public interface IProcessingManagerService
	{
		event EventHandler<EventArgs<bool>> AvailabilityChanged;
		event EventHandler<EventArgs<ITaskInfo>> TaskProcessingChanged;
		event EventHandler<TaskEventArgs> TaskStateChanged;
		event EventHandler<EventArgs<ITaskGroupInfo>> TaskGroupAdded;
		event EventHandler<EventArgs<ITaskGroupInfo>> TaskGroupRemoved;
		event EventHandler<bool> LoadingStatusChanged;
		event EventHandler<IList<TaskInfo>> TasksLoaded;
		bool IsAvailable { get; }
        bool IsLoading { get; }
		/// <summary>
		/// processingIdentification is optional; passing it selects a group by its
		/// ITaskGroupInfo.Identification.
		/// </summary>
		ITaskGroupInfo GetTaskGroupInfo(TileLayerInfo layer, string processingIdentification = null);
		ITaskGroupInfo GetTaskGroupInfo(ITaskInfo task);
		/// <summary>
		/// Follows the Try pattern: the bool reports success and the out parameter carries the new
		/// task. Priority and processingIdentification may be omitted.
		/// </summary>
		bool TryEnqueueTask(TileLayerInfo layer, object parametersObject, out ITaskInfo result, TaskPriority priority = default(TaskPriority), string processingIdentification = null);
		bool AbortTask(ITaskInfo task);
		bool AbortTaskGroup(ITaskGroupInfo taskGroup);
		bool AbortTasks(IEnumerable<ITaskInfo> tasksToAbort);
        /// <summary>
        /// Updates the named task parameters of every task in the group with values from the
        /// dictionary.
        /// </summary>
        Dictionary<int, bool> UpdateTasksInGroup(ITaskGroupInfo taskGroup, List<string> taskParametersNames,Dictionary<string, object> dictionary);
		IList<ITaskGroupInfo> TaskGroups { get; }
		/// <summary>
		/// Extracts a project Guid and a layer Guid from a tag string; the bool reports whether
		/// parsing succeeded.
		/// </summary>
		bool TryParseTag(string tag, out Guid projectGuid, out Guid layerGuid);
		/// <summary>
		/// The CancellationToken lets the caller cancel the load.
		/// </summary>
		void LoadDataIfConnected(System.Threading.CancellationToken cancellationToken);
	}
}
