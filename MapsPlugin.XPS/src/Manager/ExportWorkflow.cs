/*
 * Builds the list of layers a user can export and keeps it in step with the project while the
 * export workflow runs. Start empties the list, adds a LayerExport for every IVisibleLayer the
 * layers manager returns, then subscribes to its add and remove events; End unsubscribes and
 * empties the list again. Each change raises LayersCleared, LayerAdded or LayerRemoved, so a view
 * can mirror Layers without reading it anew. ExportWorkflowStep only names the single step and
 * links back to the workflow.
 */
namespace MapsPlugin.XPS.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Workflow;

    public enum LayerExportType
    {
        Image,
        Data
    }

    /// <summary>
    /// One layer offered for export, whether it is chosen and how it is exported.
    /// </summary>
    public class LayerExport
    {
        /// <summary>
        /// The list must hold at least one type, because First throws on an empty list. Its first
        /// entry becomes the default ExportType, so the lists built in Add make Image the default
        /// for every layer.
        /// </summary>
        public LayerExport(IVisibleLayer layer, List<LayerExportType> availableExportTypes)
        {
            this.Layer = layer;
            this.AvailableExportTypes = availableExportTypes;
            this.ExportType = availableExportTypes.First();
        }

        public IVisibleLayer Layer { get; }

        public bool IsSelected { get; set; }

        public LayerExportType ExportType { get; set; }

        public List<LayerExportType> AvailableExportTypes { get; }
    }

    public class LayerExportEventArgs : EventArgs
    {
        public LayerExportEventArgs(LayerExport layerExport)
        {
            this.LayerExport = layerExport;
        }

        public LayerExport LayerExport { get; }
    }

    /// <summary>
    /// The export workflow's one step: choosing the layers to export.
    /// </summary>
    public class ExportWorkflowStep : IWorkflowStep
    {
        public ExportWorkflowStep(ExportWorkflow workflow)
        {
            this.Workflow = workflow;
        }

        public ExportWorkflow Workflow { get; }

        public string DisplayName => "Select Layers";
    }

    /// <summary>
    /// Export of the project's visible layers: when started it lists them (images as images; other layers as images
    /// or data), and it follows layers added to or removed from the project while it runs.
    /// </summary>
    public class ExportWorkflow : IWorkflow
    {
        private readonly ILayersManagerService layersManagerService;
        /// <summary>
        /// Owned here and changed only by Clear, Add and the layer-removed handler; outside code
        /// sees it read-only through Layers.
        /// </summary>
        private readonly List<LayerExport> layers = new List<LayerExport>();

        public ExportWorkflow(ILayersManagerService layersManagerService)
        {
            this.layersManagerService = layersManagerService;
            this.Steps = new List<IWorkflowStep> { new ExportWorkflowStep(this) };
        }

        public string DisplayName => "XPS Export";

        public IList<IWorkflowStep> Steps { get; }

        public IReadOnlyList<LayerExport> Layers => this.layers;

        public event EventHandler LayersCleared;

        public event EventHandler<LayerExportEventArgs> LayerAdded;

        public event EventHandler<LayerExportEventArgs> LayerRemoved;

        public void Start()
        {
            // Clearing first means a second Start lists each layer once rather than again on top
            // of the previous run.
            this.Clear();
            foreach (var layer in this.layersManagerService.GetAllLayers().OfType<IVisibleLayer>())
            {
                this.Add(layer);
            }

            this.layersManagerService.LayerAdded += this.LayersManagerService_LayerAdded;
            this.layersManagerService.LayerRemoved += this.LayersManagerService_LayerRemoved;
        }

        public void End(bool interrupted)
        {
            this.layersManagerService.LayerAdded -= this.LayersManagerService_LayerAdded;
            this.layersManagerService.LayerRemoved -= this.LayersManagerService_LayerRemoved;
            // Unsubscribing before clearing stops a late add or remove event from refilling the
            // emptied list.
            this.Clear();
        }

        private void Clear()
        {
            this.layers.Clear();
            this.LayersCleared?.Invoke(this, EventArgs.Empty);
        }

        private void Add(IVisibleLayer layer)
        {
            // Image layers can only be exported as images. Every other visible layer, such as a
            // tile or annotation layer, may be exported as an image or as data.
            var types = layer is IImageLayer
                ? new List<LayerExportType> { LayerExportType.Image }
                : new List<LayerExportType> { LayerExportType.Image, LayerExportType.Data };
            var export = new LayerExport(layer, types);
            this.layers.Add(export);
            this.LayerAdded?.Invoke(this, new LayerExportEventArgs(export));
        }

        private void LayersManagerService_LayerAdded(object sender, LayerEventArgs e)
        {
            // As in Start, a layer that is not an IVisibleLayer is not listed.
            if (e.Layer is IVisibleLayer layer)
            {
                this.Add(layer);
            }
        }

        private void LayersManagerService_LayerRemoved(object sender, LayerEventArgs e)
        {
            // Matches with Equals against the stored layers. A removed layer that was never listed
            // finds no match and raises no event.
            var export = this.layers.FirstOrDefault(l => l.Layer.Equals(e.Layer));
            if (export != null)
            {
                this.layers.Remove(export);
                this.LayerRemoved?.Invoke(this, new LayerExportEventArgs(export));
            }
        }
    }
}
