/*
 * Builds a series label by joining a project name and a tileset name with a colon, as an extension
 * on the project name.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Rendario.Applications.WelterenMineral.Report.Query.Common;

namespace WelterenMineralModel.Reporting
{
    public static class DataGridDenormalisedSourceExtensions
    {
        /// <summary>
        /// A null name is joined as an empty string, so a null tileset gives "P1:".
        /// </summary>
        public static string GetSeriesDescription(this string projectName, string tilesetName)
        {
            // For example project "P1" and tileset "T2" give "P1:T2".
            return projectName + ":" + tilesetName;
        }
    }
}
