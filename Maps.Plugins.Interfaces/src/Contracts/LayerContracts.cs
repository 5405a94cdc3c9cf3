using System;
using System.Drawing;

namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// An element of a project's layer tree.
    /// </summary>
    public interface ILayer
    {
        Guid Guid { get; }
        string DisplayName { get; }
    }

    /// <summary>
    /// Ties a layer to the plugin that owns its data.
    /// </summary>
    public interface ILayerPluginInfo : ILayer
    {
        Guid PluginGuid { get; }
    }

    public interface IVisibleLayer : ILayer
    {
        bool Visible { get; set; }
    }

    public interface ILayerGroup : IVisibleLayer, ILayerPluginInfo
    {
    }

    public interface IAnnotationLayer : IVisibleLayer, ILayerPluginInfo
    {
        Color Color { get; set; }

        /// <summary>
        /// The stage position of the annotation's centre.
        /// </summary>
        Rendario.Applications.SAL.Position StagePosition { get; }
    }

    public interface IImageLayer : IVisibleLayer
    {
    }

    public interface ITileLayer : IVisibleLayer, ILayerPluginInfo
    {
    }

    public interface ITile
    {
    }

    /// <summary>
    /// Creates annotation layers of one kind for one plugin.
    /// </summary>
    public interface IAnnotationManager
    {
        Guid PluginGuid { get; }
        string DisplayName { get; }
        string AnnotationDefaultName { get; }
        bool CanServe(IAnnotationLayer layer);

        /// <summary>
        /// Called by the host for a new layer; false cancels the creation.
        /// </summary>
        bool OnCreateNewAnnotationLayer(IAnnotationLayer layer);
    }

    public interface IImageLayerManager
    {
    }

    public interface ITileLayerManager
    {
    }

    /// <summary>
    /// A template for tile sets, created by a plugin.
    /// </summary>
    public interface ITileSetTemplate
    {
        Guid PluginGuid { get; }
        string Name { get; set; }

        /// <summary>
        /// What the owning plugin keeps with the template.
        /// </summary>
        object PluginData { get; set; }
    }

    public interface IHolderInfo
    {
    }

    public interface IHolderAcquisition
    {
    }

    public interface IHolderProvider
    {
    }

    public interface ISampleAreaDefinition
    {
    }

    public interface IFiducialInfo
    {
        Guid FiducialGuid { get; }
        string Name { get; }
    }

    /// <summary>
    /// A fiducial and the layer it lies on.
    /// </summary>
    public interface IFiducialSourceInfo
    {
        IFiducialInfo FiducialInfo { get; }
        Guid LayerGuid { get; }
    }
}

namespace Maps.Plugins.Interfaces.Workflow
{
    using System.Collections.Generic;

    /// <summary>
    /// Initializes the current holder from the fiducials a plugin gives.
    /// </summary>
    public interface IHolderInitializationWorkflow : IWorkflow
    {
        void StartInitialization(Guid pluginGuid, IList<IFiducialSourceInfo> fiducialSourceInfos);
    }
}

namespace Maps.Plugins.Interfaces.Exceptions
{
    /// <summary>
    /// Thrown when a call needs an open project and there is none.
    /// </summary>
    public class NoProjectException : Exception
    {
        public NoProjectException() : base("No project is open")
        {
        }
    }
}

namespace Maps.Plugins.Interfaces.Services.DataImportService
{
    public interface IProgressTracker
    {
    }
}
