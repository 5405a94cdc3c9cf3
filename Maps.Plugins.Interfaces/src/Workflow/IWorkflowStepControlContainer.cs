/*
 * Combines a control and a plugin descriptor with read-only access to one workflow step.
 */
using Maps.Plugins.Interfaces.Controls;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowStepControlContainer : IControl, IPluginDescriptor
    {
        IWorkflowStep Step { get; }
    }
}
