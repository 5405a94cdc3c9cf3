using Maps.Plugins.Interfaces.Workflow;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// None, the first member, is the default value.
    /// </summary>
    public enum RequestedWorkflowStepperSize
    {
        None,
        Expanded,
        Collapsed
    }

    /// <summary>
    /// Default, the first member, is the default value.
    /// </summary>
    public enum RequestedWorkflowPanelSize
    {
        Default,
        Full,
        Small,
        Custom
    }
    /// <summary>
    /// Names the panel that ChangePanelVisibility acts on.
    /// </summary>
    public enum RequestedPanel
    {
        LeftPanel,
        RightPanel
    }

    /// <summary>
    /// Workflow Service to start/stop various globally recognized workflows.
    /// </summary>
    public interface IWorkflowService : INotifyPropertyChanged
    {
        /// <summary>
        /// The current <see cref="IWorkflow"/> that has been started.
        /// </summary>
        IWorkflow CurrentWorkflow { get; }

        /// <summary>
        /// Flag if the workflow is in progress or not.
        /// </summary>
        bool WorkflowInProgress { get; }

        /// <summary>
        /// Flag only sets to true if any global workflow types are not in progress.
        /// </summary>
        bool CanStartWorkflow { get; }

        /// <summary>
        /// Method to check if a feature can be started without starting the work.
        /// </summary>
        /// <typeparam name="T">Type of workflow to check</typeparam>
        /// <param name="pluginGuid">Guid of plugin requesting workflow type.</param>
        /// <param name="reasonWhyNot">Reason why the plugin can't start (null if reason is unavailable)</param>
        /// <returns>If the system can accept a request for this type of workflow.  Background workflows will always return true and the reasonWhyNot will be empty</returns>
        bool DetermineCanStartWorkflow<T>(Guid pluginGuid, out string reasonWhyNot) where T : class,IWorkflow;

        /// <summary>
        /// Method to start the workflow.  This will attempt to start a workflow and will return if the workflow cannot
        /// be started.
        /// </summary>
        /// <param name="workflow">Workflow to be started.</param>
        void StartWorkflow(IWorkflow workflow);

        /// <summary>
        /// Method to end the current workflow.
        /// </summary>
        /// <param name="interupt">Flag signifying the workflow ending should abruptly end without any acceptance of work.</param>
        void EndWorkflow(bool interupt);

        /// <summary>
        /// Start the global alignment workflow.
        /// </summary>
        void StartGlobalAlignment();

        /// <summary>
        /// Start holder alignment workflow.
        /// </summary>
        void StartHolderAlignment();

        /// <summary>
        /// Starts specified layers alignment workflow.
        /// </summary>
        /// <param name="layerGuids">Guids of layers.</param>
        /// <param name="points">Pairs of the alignment points.</param>
        /// <param name="numPoints">Number of points to align to.</param>
        /// <param name="pluginGuid">Guid of the plugin.</param>
        /// <param name="justFineAlignment">Only do fine alignment.</param>
        void StartLayerAlignment(List<Guid> layerGuids, List<KeyValuePair<Point, Point>> points, int numPoints,
            Guid pluginGuid, bool justFineAlignment = false);

        /// <summary>
        /// Starts Tile Selection Workflow.  This workflow will expect to obtain a single layer to edit.
        /// </summary>
        /// <returns></returns>
        ITileSelectionWorkflow StartTileSelectionWorkflow();


        /// <summary>
        /// When continueWithHolderAlignment is true, holder alignment follows initialization.
        /// </summary>
        IHolderInitializationWorkflow StartHolderInitializationWorkflow(bool continueWithHolderAlignment = false);

        /// <summary>
        /// Adds a workflow to the list of available workflows.
        /// </summary>
        /// <param name="workflow"></param>
        void AddWorkflow(IWorkflow workflow);

        /// <summary>
        /// Get a list of all workflows connected to this application.
        /// </summary>
        /// <returns></returns>
        IList<IWorkflow> GetWorkflows();

        /// <summary>
        /// Request stepper mode to Expanded Mode
        /// </summary>
        void ExpandSteppers();

        /// <summary>
        /// These are settable delegate properties, so assigning one replaces any handler already
        /// set.
        /// </summary>
        EventHandler WorkflowStarted { get; set; }
        EventHandler WorkflowEnded { get; set; }
        /// <summary>
        /// These methods raise the matching Requested delegate.
        /// </summary>
        void ChangePanelSize(RequestedWorkflowPanelSize panelSize);
        void ChangeSteppersSize(RequestedWorkflowStepperSize stepperSize);
        EventHandler<ChangeWorkflowPanelSizeEventArgs> ChangePanelSizeRequested { get; set; }
        EventHandler<ChangeSteppersSizeEventArgs> ChangeSteppersSizeRequested { get; set; }

        /// <summary>
        /// Sets the visibility of a left or right panel.
        /// </summary>
        /// <param name="panel">Panel to change.</param>
        /// <param name="visible">false=Hidden, true=Visible</param>
        void ChangePanelVisibility(RequestedPanel panel, bool visible);

        EventHandler<ChangePanelVisibilityEventArgs> ChangePanelVisibilityRequested { get; set; }
    }
}
