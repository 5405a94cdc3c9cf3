/*
 * Lists the states that IPlaneStatusProvider.GetPlaneStatus reports for a plane within a layer.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public enum PlaneStatus
    {
        Unknown,
        Acquired,
        BeingProcessed,
        Processed,
        Deleted,
        Created
    }
}
