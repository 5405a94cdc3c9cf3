using static WelterenMineralModel.Reporting.ExcelExport.GrainMorphologyDenormalisedSource;

namespace WelterenMineralModel.MineralDatabase
{
    /// <summary>
    /// Data loader for large scale morphology reports.
    /// </summary>
    public interface IDeferredDatabaseGrainLoader
    {
        /// <summary>
        /// Load the grains.
        /// </summary>
        GrainMineralArea[] LoadGrains();
    }
}
