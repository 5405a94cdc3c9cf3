using System;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// TaskInfo Interface that represents a single unit of work that is being managed by the <see cref="IProcessingManagerService" />.
    /// A <see cref="ITaskGroupInfo">TaskGroup</see> represents a sequential list of tasks used in carrying out a particualar operation on a layer.
    /// Each task in the task group will be associated with a specific version of the <see cref="ITileLayer.LayerProperties">Layer</see>.
    /// 
    /// For example, a neural net plugin may request two passes be performed on a particular <see cref="ITileLayer">TileLayer</see>.  The plugin will create a
    /// task group containing two tasks, which may require different processor resources.  The first task will analyze and characterize the data, the second
    /// will be performed on validated parameters from the first and is used in completing the work in the plugin.
    /// 
    /// The plugin will then update the tileLayer with the information from the task group and resubmit the tileLayer to the Processing Manager.
    /// 
    /// </summary>
    public interface ITaskInfo
    {
        /// <summary>
        /// Unique ID used by the DataManager as a Task Identifier
        /// </summary>
        int ID { get; }

        /// <summary>
        /// This is similar to the groupTag in <see cref="ITaskGroupInfo"/> but is for the specific task.  The <see cref="GroupTag"/> has
        /// a description of the TaskGroup user friendly description of the common traits on the tasks.  A an analysis task group has tasks
        /// associated with multiple layers, while a stitching task group has tasks associated with all of the batches for a just one layer.
        /// <seealso cref="ITaskGroupInfo.GroupTag"/>
        /// </summary>
        string GroupTag { get; }

        /// <summary>
        /// The <see cref="LayerGuid"/> denotes which <see cref="ITileLayer"/> the task is assigned to.  
        /// </summary>
        Guid LayerGuid { get; }

        /// <summary>
        /// The <see cref="Parameters"/> object can be used or updated by plugins participating in processing.  It is common for one plugin to launch a processing
        /// task group and assign an object containing the parameters for the task.  Another plugin performing analysis can then update the Parameters object with its
        /// resulting information.
        /// 
        /// For instance, a focusing plugin might create a parameters object, set values (such as the max and min tile row/columns which define the region to apply auto focus), and
        /// then enqueue the task.  
        /// </summary>
        object Parameters { get; }

        /// <summary>
        /// <see cref="TaskState"/>
        /// </summary>
        TaskState State { get; }

        /// <summary>
        /// Event that is raised by <see cref="IProcessingManagerService"/> whenever the state of a single task inside a task group is changed. <seealso cref="TaskState"/>
        /// </summary>
        event EventHandler<EventArgs<TaskState>> StateChanged;
    }
}
