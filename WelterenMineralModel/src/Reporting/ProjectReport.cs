/*
 * Holds one project together with its mineral database and calculated report data, all passed once
 * to the constructor and exposed through get-only properties.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;

namespace WelterenMineralModel.Reporting
{
    public class ProjectReport
    {
        public IMineralDatabase MineralDatabase { get; }
        public ProjectInfo Project { get; }
        public CalculationSetCollection ReportData { get; }

        public ProjectReport(IMineralDatabase mineralDatabase, ProjectInfo project, CalculationSetCollection reportData)
        {
            MineralDatabase = mineralDatabase;
            Project = project;
            ReportData = reportData;
        }
    }
}
