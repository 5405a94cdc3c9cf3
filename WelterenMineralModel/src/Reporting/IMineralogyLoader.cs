/*
 * Loads mineralogy calculation results from a measurement data source against a mineral database,
 * either as one CalculationSet or as a collection for a whole reporting level.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using static Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase.MineralDatabaseHierarchy;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using System.Drawing;

namespace WelterenMineralModel.Reporting
{
    public interface IMineralogyLoader
    {
        /// <summary>
        /// The single-set load takes an ROI number and an optional rectangle, while the full load
        /// takes a ReportingLevel.
        /// </summary>
        CalculationSet LoadIndividualMineralogyResults(
            IMeasurementDataSource measurementDataSource,
            int roiNumber,
            Rectangle? region,
            IMineralDatabase mineralDatabase,
            bool indicateSynthetics);

        CalculationSetCollection LoadAllMineralogyResults(
            IMeasurementDataSource measurementDataSource,
            ReportingLevel level,
            IMineralDatabase mineralDatabase,
            bool indicateSynthetics);
    }
}
