/*
 * Defines the plugin-side analytics consumer, which is identified by PluginGuid. IAnalyticsService
 * registers consumers and looks them up by Guid. The service has methods with the same signatures
 * as AnalyticsAvailableForLayer and UpdateTileLayer. Consumers also supply imaging settings for
 * the current state or for a tile layer, and they create template datasets through a provider.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using System;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsConsumer
    {
        Guid PluginGuid { get; }

        bool AnalyticsAvailableForLayer(ILayerPluginInfo layerPluginInfo);

        void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult);

        IAnalyticsConsumerImagingSettings GetCurrentImagingSettings();

        IAnalyticsConsumerImagingSettings GetImagingSettingsForTileLayer(ITileLayer tileLayer);

        /// <summary>
        /// Reads imaging settings back from a file path, the counterpart of
        /// IAnalyticsConsumerImagingSettings.Save.
        /// </summary>
        IAnalyticsConsumerImagingSettings LoadImagingSettings(string file);

        void CreateTemplateDatasets(IAnalyticsProvider provider);
    }
}
