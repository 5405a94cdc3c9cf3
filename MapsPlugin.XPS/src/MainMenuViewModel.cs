/*
 * Drives the plugin's main menu through two commands: one starts the export workflow, the other
 * starts holder initialization from the fiducials stored in the project settings. Both commands
 * are created lazily and share the workflow service's CanStartWorkflow as a gate. Holder
 * initialization also needs a holder in the project settings and a current holder that is not yet
 * initialized. The constructor subscribes to holder, workflow and project-settings changes, so
 * each change re-queries the commands' enabled state and, where it depends on that change, the
 * visibility flag.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;
    using Maps.Plugins.ViewModels;

    using MapsPlugin.XPS.Manager;

    public class MainMenuViewModel : ViewModelBase
    {
        private IHolderService holderService;

        private IWorkflowService workflowService;

        private IWorkflow exportWorkflow;

        private XpsProjectSettingsHolder projectSettingsHolder;

        public MainMenuViewModel(
            IServiceLocator serviceLocator,
            IWorkflow exportWorkflow,
            XpsProjectSettingsHolder projectSettingsHolder)
        {

            this.holderService = serviceLocator.GetService<IHolderService>();
            this.workflowService = serviceLocator.GetService<IWorkflowService>();
            this.exportWorkflow = exportWorkflow;
            this.projectSettingsHolder = projectSettingsHolder;

            this.holderService.CurrentHolderChanged += this.HolderService_CurrentHolderChanged;
            this.holderService.CurrentHolderInitializedChanged += this.HolderService_CurrentHolderInitializedChanged;
            this.workflowService.PropertyChanged += this.WorkflowService_PropertyChanged;
            this.projectSettingsHolder.ProjectSettingsChanged += this.ProjectSettingsHolder_ProjectSettingsChanged;
        }

        /// <summary>
        /// Holder changes, initialization changes and settings changes all affect the same two
        /// values, so the three handlers do the same work.
        /// </summary>
        private void HolderService_CurrentHolderChanged(object sender, System.EventArgs e)
        {
            this.InitializeHolderCommand.RaiseCanExecuteChanged();
            this.OnPropertyChanged(nameof(this.InitializeHolderCommandVisible));
        }

        private void HolderService_CurrentHolderInitializedChanged(object sender, System.EventArgs e)
        {
            this.InitializeHolderCommand.RaiseCanExecuteChanged();
            this.OnPropertyChanged(nameof(this.InitializeHolderCommandVisible));
        }

        private void ProjectSettingsHolder_ProjectSettingsChanged(object sender, System.EventArgs e)
        {
            this.InitializeHolderCommand.RaiseCanExecuteChanged();
            this.OnPropertyChanged(nameof(this.InitializeHolderCommandVisible));
        }

        private void WorkflowService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only CanStartWorkflow feeds these predicates here. Visibility does not depend on it,
            // so no visibility notification is raised.
            if (e.PropertyName == nameof(this.workflowService.CanStartWorkflow))
            {
                this.ExportCommand.RaiseCanExecuteChanged();
                this.InitializeHolderCommand.RaiseCanExecuteChanged();
            }
        }

        private Command exportCommand;

        public Command ExportCommand
        {
            get
            {
                // Created on first read. The event handlers also read InitializeHolderCommand,
                // which can create that command before any binding does.
                if (this.exportCommand == null)
                {
                    this.exportCommand = Command.CreateCommand(
                        "ExportCommand",
                        o => this.Export(),
                        p => this.workflowService.CanStartWorkflow);
                }

                return this.exportCommand;
            }
        }

        public bool ExportCommandVisible => true;

        private void Export()
        {
            this.workflowService.StartWorkflow(this.exportWorkflow);
        }

        private Command initializeHolderCommand;

        public Command InitializeHolderCommand
        {
            get
            {
                if (this.initializeHolderCommand == null)
                {
                    this.initializeHolderCommand = Command.CreateCommand(
                        "InitializeHolderCommand",
                        o => this.InitializeHolder(),
                        p =>
                            {
                                // Example: CanStartWorkflow true, a holder in settings and
                                // CurrentHolderInitialized false gives true. Once initialization
                                // is reported, the holder event re-queries this predicate and it
                                // returns false.
                                if (this.workflowService.CanStartWorkflow &&
                                    this.projectSettingsHolder.ProjectSettings?.Holder != null)
                                {
                                    return !this.holderService.CurrentHolderInitialized;
                                }

                                return false;
                            });
                }

                return this.initializeHolderCommand;
            }
        }

        /// <summary>
        /// Same test as the command's predicate minus CanStartWorkflow, so the entry can be visible
        /// yet disabled while the workflow service does not allow starting.
        /// </summary>
        public bool InitializeHolderCommandVisible => this.projectSettingsHolder.ProjectSettings?.Holder != null &&
                                                      !this.holderService.CurrentHolderInitialized;

        private void InitializeHolder()
        {
            // Dereferences ProjectSettings without a null check, relying on the command predicate
            // having confirmed that the settings and a holder exist.
            if (this.projectSettingsHolder.ProjectSettings.Holder != null)
            {
                var fiducialSourceInfos = new System.Collections.Generic.List<IFiducialSourceInfo>();
                foreach (var fiducial in this.projectSettingsHolder.ProjectSettings.Holder.Fiducials)
                {
                    // Each fiducial's image GUID is passed as the layer GUID of its source info.
                    fiducialSourceInfos.Add(new XpsFiducialSourceInfo(fiducial.FiducialGuid, fiducial.ImageGuid));
                }

                // Passes false here, whereas the toolbar's post-import path passes the
                // application's online state. The initialization then runs under this plugin's
                // GUID.
                var holderWorkflow = this.workflowService.StartHolderInitializationWorkflow(false);
                holderWorkflow.StartInitialization(PluginGuidHolder.Guid, fiducialSourceInfos);
            }
        }
    }
}
