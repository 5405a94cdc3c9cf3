/*
 * Records the mineral and level that were searched for. For example, ("Quartz", "Species") gives
 * "Could not find Quartz at Species level".
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public class MineralEntryNotFoundException : MineralDatabaseException
    {
        public string Mineral { get; set; }

        public string Level { get; set; }

        public MineralEntryNotFoundException(string mineral, string level) : base(string.Format("Could not find {0} at {1} level", mineral, level))
        {
            this.Mineral = mineral;
            this.Level = level;
        }
    }
}
