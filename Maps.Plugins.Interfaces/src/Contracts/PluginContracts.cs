using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// Looks up the services the host (or a plugin) offers.
    /// </summary>
    public interface IServiceLocator
    {
        T GetService<T>() where T : class;

        IEnumerable<T> GetServices<T>() where T : class;
    }

    /// <summary>
    /// Describes a plugin to the host.
    /// </summary>
    public interface IPluginDescriptor
    {
        string DisplayName { get; }
        Version Version { get; }
        bool Active { get; }
        IApplicationState DefaultState { get; }
        Guid PluginGuid { get; }
    }

    /// <summary>
    /// The entry point of a plugin, found through MEF; the host calls Initialize with its service locator.
    /// </summary>
    public interface IPluginFactory
    {
        void Initialize(IServiceLocator serviceLocator);

        void Close();
    }

    /// <summary>
    /// The plugins that must be loaded, and initialized, before this one.
    /// </summary>
    public interface IPluginDependencies
    {
        IList<Guid> PluginDependencies { get; }
        IList<Guid> InitializationDependencies { get; }
    }

    /// <summary>
    /// A state of the application a plugin can start in.
    /// </summary>
    public interface IApplicationState
    {
    }

    /// <summary>
    /// A settings tab's answer to Apply.
    /// </summary>
    public enum ApplySettingsResult
    {
        None,
        NeedsRestart
    }
}

namespace Maps.Plugins.Interfaces.Workflow
{
    /// <summary>
    /// A workflow the host runs: the host starts it, and ends it when it is done or interrupted.
    /// </summary>
    public interface IWorkflow
    {
        string DisplayName { get; }
        IList<IWorkflowStep> Steps { get; }
        void Start();
        void End(bool interrupted);
    }

    public interface IWorkflowStep
    {
        string DisplayName { get; }
    }

    public interface IWorkflowPrivate
    {
    }

    /// <summary>
    /// Offers a plugin's workflows to the host.
    /// </summary>
    public interface IWorkflowFactory
    {
        IList<IWorkflow> GetWorkflows();
        void InitializeWorkflows(IWorkflowCreator creator);
    }

    public interface IWorkflowCreator
    {
    }

    public interface ISelectedTileList
    {
    }

    public class ChangeWorkflowPanelSizeEventArgs : EventArgs
    {
    }

    public class ChangeSteppersSizeEventArgs : EventArgs
    {
    }

    public class ChangePanelVisibilityEventArgs : EventArgs
    {
    }
}
