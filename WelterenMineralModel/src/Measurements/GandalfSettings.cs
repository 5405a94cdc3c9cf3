
/*
 * Holds a single settable Enabled flag, which is false until set.
 */
namespace WelterenMineralModel.Measurements
{
    public class GandalfSettings
    {
        public bool Enabled { get; set; }
    }
}
