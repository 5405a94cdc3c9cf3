namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Internal, do not use
    /// </summary>
    public interface IDiskSpaceMonitor
    {
        /// <summary>
        /// Start monitoring
        /// </summary>
        void Initialize();
    }
}
