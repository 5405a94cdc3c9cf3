/*
 * Lists the lifecycle states of an analytics acquisition, as reported by
 * IAnalyticsDataset.AcquisitionState.
 */
namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    public enum AcquisitionState
    {
        Idle,
        Acquiring,
        Processing,
        Stopping,
        Stopped,
        Error
    }
}
