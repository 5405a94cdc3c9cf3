/*
 * Defines the analytics backend that the host talks to. It resolves analytics datasets for layers,
 * keyed either by an ILayer or by a layer Guid. It keeps templates keyed by a maps template Guid,
 * reports its health and FDI availability with change events, and runs post-processing and TIFF
 * tag copying on image files.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using System;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider
{
    /// <summary>
    /// Gives the health states returned by GetHealthStatus; StatusChanged signals that a new call
    /// may return a different value.
    /// </summary>
    public enum AnalyticsHealthStatus
    {
        Connected,
        Error,
        ApplicationNotRunning,
        NotAvailable
    }

    public interface IAnalyticsProvider
    {
        bool IsAcquisitionLicensed { get; }

        bool IntegratedAcquistionSupported { get; }

        Guid GetFdiDatasetId(ILayer layer);

        /// <summary>
        /// Looks up a dataset by layer Guid; the overload below takes the ILayer itself.
        /// </summary>
        IAnalyticsDataset GetDataset(Guid layerGuid, IConfigurationProvider configurationProvider);

        IAnalyticsDataset GetDataset(ILayer layer, IConfigurationProvider configurationProvider);

        /// <summary>
        /// CreateTemplate returns a template built from the dataset, while SaveTemplate returns
        /// nothing; both are keyed by mapsTemplateId, the same key used by GetTemplate and
        /// HasTemplate.
        /// </summary>
        IAnalyticsTemplate CreateTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset);

        void SaveTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset);

        IAnalyticsTemplate GetTemplate(Guid mapsTemplateId);

        bool HasTemplate(Guid mapsTemplateId);

        bool IsTemplatesAvailable { get; }

        bool HasFdi { get; }

        string SelectedAspectRatio { get; }

        event EventHandler SelectedAspectRatioChanged;

        event EventHandler FdiChanged;

        event EventHandler StatusChanged;

        AnalyticsHealthStatus GetHealthStatus();

        IAnalyticsLayerData GetLayerData(ILayer layer);

        void PerformPostProcessing(ILayer layer, IImageLayer imageLayer, string stitchJobTargetFileName);

        /// <summary>
        /// Reports through its bool result whether the TIFF tags could be copied from the source
        /// image to the target image.
        /// </summary>
        bool CopyImageTiffTags(string sourceImagePath, string targetImagePath);

        bool AreTiffTagsAvailable(string sourceImagePath);
    }
}
