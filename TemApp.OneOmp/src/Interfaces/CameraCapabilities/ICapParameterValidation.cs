/*
 * Offers one operation, Revise, which reports its outcome as a bool.
 */
namespace TemApp.OneOmp.Interfaces.CameraCapabilities
{
    public interface ICapParameterValidation
    {
        bool Revise();
    }
}
