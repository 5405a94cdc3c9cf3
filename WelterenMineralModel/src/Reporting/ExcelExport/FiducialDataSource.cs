/*
 * Turns a list of fiducials into report grid rows. The constructor copies the sequence into a list
 * once, so every later call to GetAllRows reads that snapshot. GetAllRows puts the project and
 * tileset names it is given in front of each fiducial's values, giving one FiducialRow per
 * fiducial in input order, with eight columns that line up with ColumnHeaders.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace WelterenMineralModel.Reporting.ExcelExport
{
    /// <summary>
    /// The stage positions of a measurement's fiducials as a grid: Project, Tileset Name, then the
    /// fiducial's name and its stage X, Y, Z, rotation and tilt, one row per fiducial.
    /// </summary>
    public class FiducialDataSource : IDataGridDenormalisedSource
    {
        private readonly IReadOnlyList<Fiducial> _fiducials;

        public FiducialDataSource(IEnumerable<Fiducial> fiducials)
        {
            // A null sequence becomes an empty list, so GetAllRows then returns an empty list
            // rather than throwing.
            _fiducials = (fiducials ?? Enumerable.Empty<Fiducial>()).ToList();
        }

        public IList<ColumnHeader> ColumnHeaders { get; } = new List<ColumnHeader>
        {
            new ColumnHeader("Project", ColumnType.String),
            new ColumnHeader("Tileset Name", ColumnType.String),
            new ColumnHeader("Fiducial", ColumnType.String),
            new ColumnHeader("X", ColumnType.Double),
            new ColumnHeader("Y", ColumnType.Double),
            new ColumnHeader("Z", ColumnType.Double),
            new ColumnHeader("R", ColumnType.Double),
            new ColumnHeader("T", ColumnType.Double),
        };

        public List<IDenseRow> GetAllRows(string projectName, string tilesetName, string unused1, bool unused2)
        {
            return _fiducials.Select(f => (IDenseRow)new FiducialRow(projectName, tilesetName, f)).ToList();
        }

        private class FiducialRow : IDenseRow
        {
            public List<object> Columns { get; }

            public FiducialRow(string project, string tileSetName, Fiducial fiducial)
            {
                // The order must match ColumnHeaders: for example, index 3 holds fiducial.X under
                // the header X, and index 7 holds fiducial.T under the header T.
                Columns = new List<object> { project, tileSetName, fiducial.Name, fiducial.X, fiducial.Y, fiducial.Z, fiducial.R, fiducial.T };
            }
        }
    }
}
