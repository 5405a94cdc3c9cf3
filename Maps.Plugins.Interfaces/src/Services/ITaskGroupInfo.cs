using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    /*  Task Group Refers to one or more individual tasks that collectively perform a single, possibly divisable, operation.
     *  
     *  The TaskGroup Encapsulates a <see cref="Identification" <see cref="GroupTag"/>, <see cref="LayerGuid" />, and <see cref="Tasks" />.  The <see cref="Identification"/> will 
     *  denote which one of the <see cref="ProcessingIdentification"/>s defined by plugins with ProcessingServices.  
     *  
     *  The tasks are added over the life of the task group and depending on the details of the operation, tasks will be added to the group to perform
     *  the given task.  For example when the stitching process is performed by MAPS, one task is created per batch.  However in the Analytics 
     *  they are grouped by site.
     *  
     *  The information regarding the task group can be accessed when it is running (and then subscribe to changes with the <see cref="TaskChanged"/> event) or upon
     *  the completion of the task <see cref="IProcessingManagerService.TaskGroupRemoved" />.  (However, most plugins will care about information after the task
     *  is complete it makes sense to primarially design around completed task groups and adding functionality for those task groups in progress.)
     *  
     *  Task Groups that have completed and been removed can be recalled by Plugins that know the appropriate <see cref="LayerGuid"/> and <see cref="Identification"/>
     *  by calling <see cref="IProcessingManagerService"/>.  <see cref="IProcessingManagerService.GetTaskGroupInfo(TileLayerInfo,string)"/>.
     *  
     */
    public interface ITaskGroupInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Identification is used by the plugins so they can ask for a particular task group identification (if they know which layer the task was assigned to).
        /// <seealso cref="IProcessingManagerService"/>
        /// </summary>
        string Identification { get; }

        /// <summary>
        /// The Group Tag is a user readable description that defines the task.  ie. "20x Objective(23 tiles of 3x3 Layer1,Layer2,..." 
        /// This is used by the <see cref="Console"/> to display the description of the task.
        /// </summary>
        string GroupTag { get; }

        /// <summary>
        /// Each plugin with a processing service will be required to report back a current description of the task it is performing.
        /// ie: Stitching - 33% Complete.
        /// </summary>
        string CurrentActivityDescription { get; }

        /// <summary>
        /// The <see cref="LayerGuid"/> allows plugins to recall the task group information in the future.
        /// <seealso cref="IProcessingManagerService"/>
        /// </summary>
        Guid LayerGuid { get; }

        /// <summary>
        /// A Task Group is made up of a sequential list of one or more Tasks that need to be completed in sequence.  Tasks are monitored
        /// and plugins with their own UI elements can subscribe to the <see cref="TaskChanged"/> event.  In addition to completion tasks
        /// may also have their <see cref="TaskInfo.Parameters"/> updated.  This can be used, for example, by analysis plugins to report out their final
        /// result.
        /// </summary>
        IList<ITaskInfo> Tasks { get; }

        /// <summary>
        /// Returns the guid of the project in which the task group was created.
        /// </summary>
        Guid ProjectGuid { get; }

        /// <summary>
        /// Returns the name of the project in which the task group was created.
        /// </summary>
        string ProjectName { get; }

        /// <summary>
        /// Returns whether the task group contains at least one failed task.
        /// </summary>
        bool HasFailedTasks { get; }

        /// <summary>
        /// Returns the count of tasks contained in the task group.
        /// </summary>
        int TaskCount { get; }

        /// <summary>
        /// Returns the count of tasks in a task group which state is finished (successfull)
        /// </summary>
        int AlreadyProcessedCount { get; }

        /// <summary>
        /// Allows plugins to clear the task group prior to their responding with the AssignedTaskGroup event
        /// </summary>
        void Clear();

        /// <summary>
        /// percantage progress
        /// </summary>
        double Progress { get; }

        /// <summary>
        /// Layer that task group is linked to
        /// </summary>
        string LayerName { get; }

        /// <summary>
        /// Event that plugins subscribe to in order to monitor changes to tasks
        /// <seealso cref="ITaskInfo" />
        /// </summary>
        event EventHandler<EventArgs<ITaskInfo>> TaskChanged;
    }
}
