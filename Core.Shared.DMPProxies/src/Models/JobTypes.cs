/*
 * Job kinds; Unknown is zero, so it is the default.
 */
namespace Core.Shared.DMPProxies.Models
{
    public enum JobTypes
    {
        Unknown,
        Upload,
        Offload
    }
}
