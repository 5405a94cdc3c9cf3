/*
 * Keeps a bound list of per-layer export entries in step with an export workflow and lets the user
 * edit each layer's export settings. The step view model subscribes to the workflow's cleared,
 * added and removed events in its constructor. It replays each change on the collection through
 * the dispatcher service, so the collection is changed only inside dispatcher-invoked callbacks.
 * Each entry wraps one layer export model and writes edits straight back into it. Selecting an
 * entry forwards its layer to the selection service, and centring asks the viewer service to
 * centre on the selected layer.
 */
namespace MapsPlugin.XPS.ViewModels
{
    using System.Collections.ObjectModel;

    using Maps.Common.Services;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.ViewModels;

    using MapsPlugin.XPS.Manager;

    public class ExportWorkflowStepViewModel : ViewModelBase
    {
        private ExportWorkflow workflow;

        private ExportWorkflowStep step;

        /// <summary>
        /// Resolved from the global service registry on every access rather than cached, like the
        /// other two service properties.
        /// </summary>
        private IViewerService ViewerService => MapsServices.GetService<IViewerService>();

        private ISelectionService SelectionService => MapsServices.GetService<ISelectionService>();

        private IDispatcherService DispatcherService => MapsServices.GetService<IDispatcherService>();

        /// <summary>
        /// Starts empty and grows only through LayerAdded events raised after the constructor has
        /// subscribed.
        /// </summary>
        public ObservableCollection<LayerExportViewModel> Layers { get; } =
            new ObservableCollection<LayerExportViewModel>();

        public ExportWorkflowStepViewModel(ExportWorkflowStep step)
        {
            this.step = step;
            this.workflow = step.Workflow;

            //some required events 
            this.workflow.LayersCleared += this.Workflow_LayersCleared;
            this.workflow.LayerAdded += this.Workflow_LayerAdded;
            this.workflow.LayerRemoved += this.Workflow_LayerRemoved;
        }

        private void Workflow_LayersCleared(object sender, System.EventArgs e)
        {
            this.DispatcherService.Invoke(() => { this.Layers.Clear(); });
        }

        private void Workflow_LayerAdded(object sender, LayerExportEventArgs e)
        {
            // A new wrapper is built for every event, so the same layer added twice yields two
            // entries.
            this.DispatcherService.Invoke(() => { this.Layers.Add(new LayerExportViewModel(e.LayerExport)); });
        }

        private void Workflow_LayerRemoved(object sender, LayerExportEventArgs e)
        {
            this.DispatcherService.Invoke(() =>
                {
                    // Matches by the wrapped layer's Equals, not by wrapper identity. The return
                    // stops after the first match, so with duplicates only one entry is removed,
                    // and no match leaves the list unchanged.
                    for (var i = 0; i < this.Layers.Count; i++)
                    {
                        if (this.Layers[i].Layer.Equals(e.LayerExport.Layer))
                        {
                            this.Layers.RemoveAt(i);
                            return;
                        }
                    }
                });
        }


        private LayerExportViewModel selectedLayer;

        public LayerExportViewModel SelectedLayer
        {
            get
            {
                return this.selectedLayer;
            }

            set
            {
                if (this.selectedLayer != value)
                {
                    this.selectedLayer = value;
                    // Notification is raised before the service call. Assigning null changes only
                    // this property and leaves the selection service's selection as it was.
                    this.OnPropertyChanged(nameof(this.SelectedLayer));
                    if (selectedLayer != null)
                    {
                        this.SelectionService.SelectLayer(this.selectedLayer.Layer);
                    }
                }
            }
        }

        public void CenterOnSelection()
        {
            // Does nothing when no entry is selected.
            if (this.SelectedLayer != null)
            {
                this.ViewerService.CenterOn(this.SelectedLayer.Layer);
            }
        }
    }

    /// <summary>
    /// Pass-through over one LayerExport: every getter reads the model and every setter writes it,
    /// raising change notification only when the new value differs from the stored one.
    /// </summary>
    public class LayerExportViewModel : ViewModelBase
    {
        private LayerExport export;

        public LayerExportViewModel(LayerExport export)
        {
            this.export = export;
        }

        public string Name => this.export.Layer.DisplayName;

        public bool IsSelected
        {
            get
            {
                return this.export.IsSelected;
            }

            set
            {
                if (this.export.IsSelected != value)
                {
                    this.export.IsSelected = value;
                    this.OnPropertyChanged(nameof(this.IsSelected));
                }
            }
        }

        public IVisibleLayer Layer => this.export.Layer;

        public LayerExportType ExportType
        {
            get
            {
                return this.export.ExportType;
            }

            set
            {
                if (this.export.ExportType != value)
                {
                    this.export.ExportType = value;
                    this.OnPropertyChanged(nameof(this.ExportType));
                }
            }
        }

        /// <summary>
        /// Returns the model's own list instance, so changes made to that list raise no
        /// notification from this view model.
        /// </summary>
        public System.Collections.Generic.List<LayerExportType> AvailableExportTypes => this.export.AvailableExportTypes;
    }
}
