/*
 * Declares an arrowed workflow: its steps report a resource name and a first, middle or last
 * position, and the workflow toggles step expansion and navigates to a given step.
 */
using System;

namespace Maps.Plugins.Interfaces.Workflow
{
    public enum StepPosition {
        First,
        Middle,
        Last
    }

    public interface IWorkflowArrowedStep : IWorkflowStep
    {
        string ArrowedStepperResourceName { get; }
        StepPosition Position { get; }
    }

    public interface IWorkflowArrowed : IWorkflow
    {
        bool StepsExpanded { get; set; }
        /// <summary>
        /// This is a settable delegate property, not an event, so assigning to it replaces any
        /// handler already stored.
        /// </summary>
        EventHandler ExpandStepsChanged { get; set; }
        void GoToStep(IWorkflowArrowedStep step);
        bool CanGoToStep(IWorkflowArrowedStep step);
    }
}
