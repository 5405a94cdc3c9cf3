namespace Core.Shared.Utilities.Interfaces.Dispatcher
{
    /// <summary>
    /// The order in which a dispatcher runs its queued items: a higher value runs first, equal
    /// values run in the order they were queued.
    /// </summary>
    public enum DispatcherPriority
    {
        Background = 0,
        Normal = 1,
        Send = 2
    }
}
