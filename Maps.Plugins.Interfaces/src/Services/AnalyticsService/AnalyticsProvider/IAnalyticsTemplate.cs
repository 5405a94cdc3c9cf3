/*
 * Links a maps template Guid to an analytics dataset Guid, with settable flags for whether the
 * template and its acquisition are enabled.
 */
using System;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider
{
    public interface IAnalyticsTemplate
    {
        bool IsTemplateEnabled { get; set; }

        Guid AnalyticsDatasetId { get; }

        bool IsAcquisitionEnabled { get; set; }

        Guid MapsTemplateId { get; }
    }
}
