/*
 * Job states; Unknown is zero, so it is the default.
 */
namespace Core.Shared.DMPProxies.Models
{
    public enum JobStatus
    {
        Unknown,
        Created,
        Running,
        Finished,
        Failed
    }
}
