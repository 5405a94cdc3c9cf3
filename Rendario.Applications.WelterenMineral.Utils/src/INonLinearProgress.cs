/*
 * Declares a progress value with a range, a settable raw value and a read-only Value.
 */
namespace Rendario.Applications.WelterenMineral.Utils
{
    public interface INonLinearProgress
    {
        double Minimum { get; set; }
        double Maximum { get; set; }
        double Value { get; }
        double RawValue { get; set; }
    }
}
