/*
 * Holds the measured performance items as shared instances whose Id equals their property name.
 */
namespace Core.Shared.Utilities.Interfaces.Performance
{
    /// <summary>
    /// The measured operations.
    /// </summary>
    public static class PerformanceItems
    {
        public static PerformanceItem RefreshAvailableStorageSpace { get; } = new PerformanceItem
        {
            Id = nameof(RefreshAvailableStorageSpace),
            Description = "Refresh available storage space"
        };
    }
}
