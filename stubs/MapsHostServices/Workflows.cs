// Stand-in for the Maps host's workflow, holder, selection, tile-set template and menu services: one workflow at a
// time; holder initialization kept as asked (plug-in and fiducials); the current layer; templates in a list; menu
// add-ons kept by menu name (the WPF menus themselves are never built here, see README).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Rendario.Applications.Perseus.Base.Types;
using EventArgs = System.EventArgs;

namespace Maps.Host.Services
{
    public class HolderInitializationWorkflow : IHolderInitializationWorkflow
    {
        public HolderInitializationWorkflow(bool continueWithHolderAlignment)
        {
            ContinueWithHolderAlignment = continueWithHolderAlignment;
        }

        public bool ContinueWithHolderAlignment { get; }
        public Guid? PluginGuid { get; private set; }
        public IList<IFiducialSourceInfo> FiducialSourceInfos { get; private set; }
        public string DisplayName => "Holder Initialization";
        public IList<IWorkflowStep> Steps { get; } = new List<IWorkflowStep>();
        public void Start() { }
        public void End(bool interrupted) { }

        public void StartInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialSourceInfos)
        {
            PluginGuid = pluginGuid;
            FiducialSourceInfos = fiducialSourceInfos;
        }
    }

    public class WorkflowService : IWorkflowService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly List<IWorkflow> workflows = new List<IWorkflow>();

        public IWorkflow CurrentWorkflow { get; private set; }
        public bool WorkflowInProgress => CurrentWorkflow != null;
        public bool CanStartWorkflow => !WorkflowInProgress;

        /// <summary>The holder initializations started, last one last.</summary>
        public List<HolderInitializationWorkflow> HolderInitializations { get; } = new List<HolderInitializationWorkflow>();

        public event PropertyChangedEventHandler PropertyChanged;

        private void SetCurrent(IWorkflow workflow)
        {
            CurrentWorkflow = workflow;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentWorkflow)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStartWorkflow)));
        }

        public bool DetermineCanStartWorkflow<T>(Guid pluginGuid, out string reasonWhyNot) where T : class,IWorkflow => throw NotHere();

        public void StartWorkflow(IWorkflow workflow)
        {
            if (!CanStartWorkflow)
            {
                throw new InvalidOperationException("Another workflow is in progress: " + CurrentWorkflow.DisplayName);
            }

            SetCurrent(workflow);
            workflow.Start();
            WorkflowStarted?.Invoke(this, EventArgs.Empty);
        }

        public void EndWorkflow(bool interupt)
        {
            var workflow = CurrentWorkflow;
            if (workflow == null)
            {
                return;
            }

            workflow.End(interupt);
            SetCurrent(null);
            WorkflowEnded?.Invoke(this, EventArgs.Empty);
        }

        public void StartGlobalAlignment() => throw NotHere();
        public void StartHolderAlignment() => throw NotHere();
        public void StartLayerAlignment(List<Guid> layerGuids, List<KeyValuePair<Point, Point>> points, int numPoints, Guid pluginGuid, bool justFineAlignment = false) => throw NotHere();
        public ITileSelectionWorkflow StartTileSelectionWorkflow() => throw NotHere();

        public IHolderInitializationWorkflow StartHolderInitializationWorkflow(bool continueWithHolderAlignment = false)
        {
            var workflow = new HolderInitializationWorkflow(continueWithHolderAlignment);
            HolderInitializations.Add(workflow);
            return workflow;
        }

        public void AddWorkflow(IWorkflow workflow) => workflows.Add(workflow);
        public IList<IWorkflow> GetWorkflows() => workflows.ToList();
        public void ExpandSteppers() => throw NotHere();
        public EventHandler WorkflowStarted { get; set; }
        public EventHandler WorkflowEnded { get; set; }
        public void ChangePanelSize(RequestedWorkflowPanelSize panelSize) => throw NotHere();
        public void ChangeSteppersSize(RequestedWorkflowStepperSize stepperSize) => throw NotHere();
        public EventHandler<ChangeWorkflowPanelSizeEventArgs> ChangePanelSizeRequested { get => throw NotHere(); set => throw NotHere(); }
        public EventHandler<ChangeSteppersSizeEventArgs> ChangeSteppersSizeRequested { get => throw NotHere(); set => throw NotHere(); }
        public void ChangePanelVisibility(RequestedPanel panel, bool visible) => throw NotHere();
        public EventHandler<ChangePanelVisibilityEventArgs> ChangePanelVisibilityRequested { get => throw NotHere(); set => throw NotHere(); }
    }

    public class HolderInfo : IHolderInfo
    {
    }

    public class HolderService : IHolderService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private IHolderInfo currentHolder;
        private bool currentHolderInitialized;

        public IHolderInfo CurrentHolder
        {
            get => currentHolder;
            set { currentHolder = value; CurrentHolderChanged?.Invoke(this, EventArgs.Empty); }
        }

        public bool CurrentHolderInitialized
        {
            get => currentHolderInitialized;
            set { currentHolderInitialized = value; CurrentHolderInitializedChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler CurrentHolderChanged;
        public event EventHandler CurrentHolderInitializedChanged;
        public IHolderAcquisition CurrentHolderAcquisition { get => throw NotHere(); }
        public IHolderProvider CurrentHolderProvider { get => throw NotHere(); }
        public System.Windows.Media.Matrix HolderToStageTransformation { get => throw NotHere(); }
        public FovRectangle CalculateSampleAreaStageRegion(ISampleAreaDefinition sampleAreaDefinition) => throw NotHere();
    }

    public class SelectionService : ISelectionService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        public IList<ILayer> SelectedLayers { get; } = new List<ILayer>();
        public IList<ITile> SelectedTiles { get => throw NotHere(); }
        public ILayer CurrentLayer { get; private set; }
        public IList<ITile> CurrentTiles { get => throw NotHere(); }
        public event EventHandler CurrentLayerChanged;
        public event EventHandler CurrentTilesChanged;
        public event EventHandler SelectedLayersChanged;
        public event EventHandler SelectedTilesChanged;

        public void SelectLayer(ILayer layer)
        {
            CurrentLayer = layer;
            SelectedLayers.Clear();
            SelectedLayers.Add(layer);
            CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            SelectedLayersChanged?.Invoke(this, EventArgs.Empty);
        }

        public ILayerGroup SelectParentLayer(ILayer layer) => throw NotHere();
        public void SelectTile(ITile tile, bool append) => throw NotHere();
        public void SelectTiles(IEnumerable<ITile> tiles, bool append) => throw NotHere();
        public void ClearSelectedTiles() => throw NotHere();
    }

    public class TileSetTemplate : ITileSetTemplate
    {
        public TileSetTemplate(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }
        public string Name { get; set; }
        public object PluginData { get; set; }
    }

    public class TileSetTemplatesService : ITileSetTemplatesService
    {
        private static Exception NotHere() => new NotSupportedException("not offered by the stand-in host");

        private readonly List<ITileSetTemplate> templates = new List<ITileSetTemplate>();

        public ITileSetTemplate ActivateTemplate { get => throw NotHere(); set => throw NotHere(); }
        public ITileSetTemplate CreateTemplateFromTileLayer(string templateName, ITileLayer tileLayer) => throw NotHere();
        public ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer) => throw NotHere();
        public ITileSetTemplate CreateTemplate(Guid pluginGuid) => new TileSetTemplate(pluginGuid);
        public void CopyTileLayerToTemplate(ITileLayer tileLayer, ITileSetTemplate template) => throw NotHere();
        public IEnumerable<ITileSetTemplate> GetTemplatesForLayer(ITileLayer tileLayer) => throw NotHere();

        public void AddTemplate(ITileSetTemplate template)
        {
            templates.Add(template);
            TemplateAdded?.Invoke(this, new EventArgs<ITileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveTemplate(ITileSetTemplate template)
        {
            templates.Remove(template);
            TemplateRemoved?.Invoke(this, new EventArgs<ITileSetTemplate>(template));
            TemplatesChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<ITileSetTemplate> Templates => templates.ToList();
        public event EventHandler TemplatesChanged;
        public event EventHandler<EventArgs<ITileSetTemplate>> TemplateAdded;
        public event EventHandler<EventArgs<ITileSetTemplate>> TemplateRemoved;
    }

    /// <summary>Keeps each registered menu add-on's creation method (as a Delegate: the host never builds the WPF menu here).</summary>
    public class MenuPopulationService : IMenuPopulationService
    {
        public Dictionary<(string MenuName, Guid PluginGuid), Delegate> Addons { get; } = new Dictionary<(string, Guid), Delegate>();

        public void RegisterMenuAddon(string menuName, Guid pluginGuid, Func<Guid, System.Windows.Controls.Menu> creationMethod)
        {
            Addons[(menuName, pluginGuid)] = creationMethod;
        }

        public void UnregisterMenuAddon(string menuName, Guid pluginGuid)
        {
            Addons.Remove((menuName, pluginGuid));
        }
    }
}
