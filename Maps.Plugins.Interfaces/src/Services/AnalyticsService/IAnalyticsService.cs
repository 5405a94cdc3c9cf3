/*
 * Defines the hub between one analytics provider and many consumers. SetAnalyticsProvider installs
 * the provider exposed as Current and raises AnalyticsProviderSet. Consumers register themselves
 * and can be fetched by their plugin Guid, and layer queries and tile layer updates are offered at
 * service level.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using System;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsService
    {
        event EventHandler AnalyticsProviderSet;

        bool IsAvailable { get; }

        IAnalyticsProvider Current { get; }

        void SetAnalyticsProvider(IAnalyticsProvider analyticsProvider);

        bool AnalyticsAvailableForLayer(ILayerPluginInfo layer);

        void UpdateTileLayer(ITileLayer layer, IAnalyticsSetupResult setupResult);

        void RegisterAnalyticsConsumer(IAnalyticsConsumer analyticsConsumer);

        IAnalyticsConsumer GetAnalyticsConsumer(Guid pluginGuid);       
    }
}
