using Rendario.Applications.WelterenMineral.BasicTypes;
using System.Collections.Generic;

namespace WelterenMineralModel.Classification
{
    /// <summary>
    /// Interface for methods serving data files required for both analysis and live imaging.
    /// </summary>
    public interface IProcessedResultsFileUtils
    {
        /// <summary>
        /// Checks existence of all files, including calibration files.
        /// </summary>
        ProcessedResultsCreation RequiredFilesExist();

        /// <summary>
        /// Return a list of all the sub folders that do not get deleted when the tileset is overwritten.
        /// Any process which allows previously generated tilesets to be deleted must preserve these folders.
        /// </summary>
        IEnumerable<string> UnchangingFolders();
    }
}
