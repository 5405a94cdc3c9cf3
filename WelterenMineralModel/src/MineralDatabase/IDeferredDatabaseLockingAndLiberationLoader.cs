using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;

namespace WelterenMineralModel.MineralDatabase
{
    /// <summary>
    /// Data delegate for large scale morphology reports.
    /// </summary>
    public interface IDeferredDatabaseLockingAndLiberationLoader
    {
        /// <summary>
        /// Locking and liberation reports load through separate calls, so either can be loaded
        /// alone.
        /// </summary>
        ISecondaryLockingReport LoadLockingReport();
        ISecondaryLiberationReport LoadLiberationReport();
    }
}
