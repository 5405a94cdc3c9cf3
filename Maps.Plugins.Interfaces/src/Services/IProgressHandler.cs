/*
 * Exposes settable progress and the current activity text for reporting long-running work.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public interface IProgressHandler
    {
        double Progress { get; set; }
        string CurrentActivity { get; set; }
    }
}
