/*
 * Callback that reports the percentage complete together with a status text.
 */
namespace Maps.Plugins.Interfaces.Services
{
    public delegate void ProgressUpdateDelegate(double percentageComplete, string status);
}
