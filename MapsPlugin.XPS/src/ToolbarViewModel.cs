/*
 * Backs the toolbar's import action and starts holder initialization once an import has brought in
 * layers. Pressing import publishes a prompt object on the event aggregator. The prompt field
 * blocks a second import until that prompt's Finished event clears it. When the finished import
 * produced layers, the project settings name a holder and the current holder is not yet
 * initialized, the holder's fiducials become source infos and the holder initialization workflow
 * is started. The two small classes at the end adapt a fiducial GUID and its image GUID to the
 * interfaces that workflow takes.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;

    using Maps.Common;
    using Maps.Common.EventAggregatorTypes;
    using Maps.Common.Services;
    using Maps.Licensing.Interfaces;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;
    using Maps.Plugins.ViewModels;
    using Maps.Logging;
    using Maps.Plugins.ViewModels.Messaging;

    using MapsPlugin.XPS.Manager;

    public class ToolbarViewModel : ViewModelBase
    {
        private XpsProjectSettingsHolder projectSettingsHolder;

        private IEventAggregator eventAggregator;

        private TfsDataImportPrompt importPrompt;
    
        private ILicenseService LicenseService => MapsServices.GetService<ILicenseService>();

        private IWorkflowService WorkflowService => MapsServices.GetService<IWorkflowService>();

        private IHolderService HolderService => MapsServices.GetService<IHolderService>();

        private IApplicationService ApplicationService => MapsServices.GetService<IApplicationService>();

        public ToolbarViewModel(IEventAggregator eventAggregator, bool isOfflineViewer, XpsProjectSettingsHolder projectSettingsHolder)
        {
            this.projectSettingsHolder = projectSettingsHolder;
            this.eventAggregator = eventAggregator;

            // The import entry is hidden in the offline viewer, whatever the license state.
            this.IsImportXpsDataVisible = !isOfflineViewer;
            this.ImportXpsDataCommand = new RelayCommand(x => this.ImportXpsData());
        }

        public bool IsImportXpsDataVisible { get; private set; }

        public RelayCommand ImportXpsDataCommand { get; set; }

        /// <summary>
        /// Queried from the license service on every read; nothing here raises a change
        /// notification for it.
        /// </summary>
        public bool IsImportXpsDataEnabled => this.LicenseService.GetLicense(LicenseOptionName.XpsViewer).IsActivated;

        private void ImportXpsData()
        {
            // Non-null means a prompt has been published whose Finished event has not yet fired.
            if (this.importPrompt != null)
            {
                Log.Error("Cannot start import when another one is running");
                return;
            }

            this.importPrompt = new TfsDataImportPrompt();
            // Subscribed before publishing, so a Finished event raised synchronously by a handler
            // during publishing is not missed.
            this.importPrompt.Finished += this.ImportPrompt_Finished;
            this.eventAggregator.PublishOnCurrentThread(this.importPrompt);
        }

        private void ImportPrompt_Finished(object sender, ImageImportEventArgs e)
        {
            // A null layer list makes the comparison null > 0, which is false, so a null list and
            // an empty list both skip initialization.
            if (e.ImportedLayers?.Count() > 0 &&
                this.projectSettingsHolder.ProjectSettings.Holder != null &&
                !this.HolderService.CurrentHolderInitialized)
            {
                var fiducialSourceInfos = new List<IFiducialSourceInfo>();
                foreach (var fiducial in this.projectSettingsHolder.ProjectSettings.Holder.Fiducials)
                {
                    fiducialSourceInfos.Add(new XpsFiducialSourceInfo(fiducial.FiducialGuid, fiducial.ImageGuid));
                }

                Log.Info("Start HA init workflow");

                // Unlike the main menu path, this passes on the application's online state.
                var holderWorkflow = this.WorkflowService.StartHolderInitializationWorkflow(this.ApplicationService.IsOnline);
                holderWorkflow.StartInitialization(PluginGuidHolder.Guid, fiducialSourceInfos);
            }

            // Reset whether or not initialization started, which lets the next import begin.
            this.importPrompt = null;
        }
    }

    /// <summary>
    /// Adapts a stored fiducial pair to the workflow's source-info interface; the image GUID
    /// becomes LayerGuid.
    /// </summary>
    class XpsFiducialSourceInfo : IFiducialSourceInfo
    {
        public XpsFiducialSourceInfo(System.Guid fiducialGuid, System.Guid layerGuid)
        {
            this.FiducialInfo = new XpsFiducialInfo(fiducialGuid);
            this.LayerGuid = layerGuid;
        }

        public IFiducialInfo FiducialInfo { get; }

        public System.Guid LayerGuid { get; }
    }

    class XpsFiducialInfo : IFiducialInfo
    {
        public XpsFiducialInfo(System.Guid fiducialGuid)
        {
            this.FiducialGuid = fiducialGuid;
            // Every instance carries this same fixed name, so only the GUID tells fiducials apart.
            this.Name = "xps fiducial";
        }

        public System.Guid FiducialGuid { get; }

        public string Name { get; }
    }
}
