using System;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Welteren.Report.Query.Common.ReportingTypes;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Reads the metadata for one TileSet or AnalysisGroup from a data folder.
    /// </summary>
    public interface IMeasurementMetadataAccessor
    {
        /// <summary>
        /// Extracts a TileSet or AnalysisGroup, along with the variety of metadata pertaining to it, and returns these objects to the caller.
        /// </summary>
        /// <param name="dataFolder">The data folder from which to extract the TileSet or AnalysisGroup</param>
        /// <param name="tilesetGuid">The Guid providing the ID of the TileSet or AnalysisGroup</param>
        /// <param name="reportingData">Whether reporting data or not</param>
        /// <param name="projectSearchItem">The project search item associated with the project</param>
        /// <param name="secondaryListsFromProject">The secondary lists from the project</param>
        /// <returns>The Tileset/AnalysisGroup result, plus optionally ProjectSearchItem and secondary lists associated with the measurement</returns>
        ProjectSearchResult GetProjectInfo(string dataFolder, Guid tilesetGuid, bool reportingData, out ProjectSearchItem projectSearchItem, out Dictionary<SecondaryListId, string> secondaryListsFromProject);
    }
}
