/*
 * Identifies one channel group of an analytics dataset by a display name and a Guid, as listed in
 * IAnalyticsDataset.ChannelGroups.
 */
using System;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{

    public interface IAnalyticsChannelGroup
    {
        string DisplayName { get; }
        Guid Guid { get; }
    }
 }
