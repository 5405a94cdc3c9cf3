/*
 * Processing actions; Unknown is zero, so it is the default.
 */
namespace Core.Shared.DMPProxies.Models
{
    public enum ProcessingActions
    {
        Unknown,
        MotionCorrection,
        CTFDetermination
    }
}
