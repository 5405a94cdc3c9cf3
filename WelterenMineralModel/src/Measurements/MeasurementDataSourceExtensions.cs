/*
 * Builds the results folder path inside a data source's data folder: prefix "P1" gives
 * DataFolder\P1-results.
 */
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;

namespace WelterenMineralModel.Measurements
{
    public static class MeasurementDataSourceExtensions
    {
        public static string PyramidFolder(this IMeasurementDataSource datasource)
        {
            return Path.Combine(datasource.DataFolder, $"{datasource.GetProcessedFolderPrefix()}-{"results"}");
        }
    }
}
