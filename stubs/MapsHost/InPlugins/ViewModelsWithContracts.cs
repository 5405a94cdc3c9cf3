// Stand-in for the parts of the host library Maps.Plugins.ViewModels that name the plug-in contracts
// (AnnotationViewModel, Interfaces.ISettings), and for Maps.Common.EventAggregatorTypes (the data-import prompt
// published on the host's event aggregator). Compiled into the Plugins assembly (see stubs/MapsHost/MapsHost.csproj).
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.ViewModels
{
    /// <summary>The base of a plug-in's panel for an annotation layer.</summary>
    public class AnnotationViewModel : ViewModelBase
    {
        private ILayer currentLayer;

        public AnnotationViewModel(IServiceLocator serviceFactory, IAnnotationManager annotationManager = null)
        {
            ServiceFactory = serviceFactory;
            AnnotationManager = annotationManager;
        }

        protected IServiceLocator ServiceFactory { get; }

        protected IAnnotationManager AnnotationManager { get; }

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set { currentLayer = value; OnPropertyChanged(nameof(CurrentLayer)); }
        }
    }
}

namespace Maps.Plugins.ViewModels.Interfaces
{
    /// <summary>A settings page of the host's settings dialog.</summary>
    public interface ISettings
    {
        bool IsValid { get; }
        bool IsDirty { get; }
        event EventHandler AreSettingsChanged;
        ApplySettingsResult Apply();
        void ImportSettings();
        void RefreshSettings();
    }
}

namespace Maps.Common.EventAggregatorTypes
{
    public class ImageImportEventArgs : EventArgs
    {
        public ImageImportEventArgs(IEnumerable<ILayer> importedLayers)
        {
            ImportedLayers = importedLayers;
        }

        public IEnumerable<ILayer> ImportedLayers { get; }
    }

    /// <summary>Asks the host to run its data import (file prompt and layer creation); the host raises Finished.</summary>
    public class TfsDataImportPrompt
    {
        public event EventHandler<ImageImportEventArgs> Finished;

        public void OnFinished(IEnumerable<ILayer> importedLayers)
        {
            Finished?.Invoke(this, new ImageImportEventArgs(importedLayers));
        }
    }
}
