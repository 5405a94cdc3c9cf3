/*
 * Wraps a MapsMineralogyData record and the path it was loaded from as an IMeasurementDataSource.
 * Folder paths resolve from the data file's own directory, so the record stores only a relative
 * acquisition folder. Id, Guid and TileSetId all yield the record's TileSetId. Title and
 * DisplayName both return the tile set name. Initialize has no work to do.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData
{
    using System;
    using System.IO;
    using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;

    public class MapsMineralogyDataSource  : IMeasurementDataSource
    {
        private readonly MapsMineralogyData data;
        private readonly string dataFileFullPath;
        private readonly string rootDataFolder;
        private string debugId;

        /// <summary>
        /// For example, a data file at C:\d\run.MapsMinData with AcquisitionDataFolder "acq" gives
        /// C:\d\acq, and XRayFile then gives C:\d\acq\XRayData.isdx. A rooted AcquisitionDataFolder
        /// replaces the root under Path.Combine.
        /// </summary>
        public string DataFolder => Path.Combine(this.rootDataFolder, this.data.AcquisitionDataFolder);

        public string Id => this.Guid().ToString();

        public string Title => this.data.TileSetName;

        public string DebugId => this.GetDebugId();

        public string ProcessedFolderOverride => null;

        public string DisplayName => this.Title;

        private readonly string xrayFileName = "XRayData.isdx";

        public string XRayFile => Path.Combine(this.DataFolder, this.xrayFileName);

        public Guid TileSetId => this.data.TileSetId;

        public string TileSetName => this.data.TileSetName;

        public MapsMineralogyDataSource(string dataFileFullPath, MapsMineralogyData data)
        {
            this.dataFileFullPath = dataFileFullPath;
            this.data = data;
            this.rootDataFolder = Path.GetDirectoryName(dataFileFullPath);
        }

        public string GetProcessedFolderPrefix()
        {
            return "classification";
        }
        public Guid Guid()
        {
            return this.TileSetId;
        }

        /// <summary>
        /// Builds the string on first request and caches it in debugId. Later calls return the
        /// cached value without rebuilding it.
        /// </summary>
        private string GetDebugId()
        {
            if (string.IsNullOrEmpty(this.debugId))
            {
                this.debugId = $"{this.dataFileFullPath}-{this.TileSetName}-{this.TileSetId}";
            }

            return this.debugId;
        }

        public void Initialize()
        {
        }
    }
}
