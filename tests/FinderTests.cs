using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MapsAcquisitionData;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The project search (ProjectFinder) over a folder holding one project of each kind, each
    /// with a measurement database the reports' writer fills (reports-fill).
    /// </summary>
    public class FinderTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "finder-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_dir, true);

        private static Guid Measurement(string dir, string folder)
        {
            File.WriteAllText(Path.Combine(dir, "measurement.txt"), ReportsMeasurement.Data);
            var line = ReportsMeasurement.Run("reports-fill", folder, Path.Combine(dir, "measurement.txt")).First(l => l.StartsWith("tileset "));
            return Guid.Parse(line.Split(' ')[1]);
        }

        /// <summary>
        /// Lays out under DIR a QEMSCAN project (and one without its measurement), a Maps mineralogy
        /// data file and a Maps project with one EDS layer; gives their tile set ids.
        /// </summary>
        public static (Guid Qemscan, Guid Mineralogy, Guid Maps) LayOutProjects(string dir)
        {
            Directory.CreateDirectory(dir);
            // QEMSCAN: the project file beside its measurement; a second one holds no measurement.
            var qemscan = Measurement(dir, Path.Combine(dir, "qemscan"));
            File.WriteAllText(Path.Combine(dir, "qemscan", "sample.nxd"), "");
            Directory.CreateDirectory(Path.Combine(dir, "qemscan", "empty"));
            File.WriteAllText(Path.Combine(dir, "qemscan", "empty", "none.nxd"), "");
            // Maps mineralogy data file naming its acquisition folder.
            var mineralogy = Measurement(dir, Path.Combine(dir, "nanomin", "m1"));
            new MapsMineralogyDataFileHandler().Write(Path.Combine(dir, "nanomin", "m1" + MapsMineralogyData.FileExtension),
                new MapsMineralogyData { AcquisitionDataFolder = "m1", TileSetId = mineralogy, TileSetName = "m1 tiles" });
            // Maps project with one EDS layer, its data in the plug-in folder.
            var maps = Measurement(dir, Path.Combine(dir, "maps", "PluginData", "Mineralogy", "data"));
            Directory.Move(Path.Combine(dir, "maps", "PluginData", "Mineralogy", "data"), Path.Combine(dir, "maps", "PluginData", "Mineralogy", maps.ToString().Substring(0, 8)));
            var project = new MapsProjectInfo
            {
                DisplayName = "Maps sample", Guid = Guid.NewGuid(),
                LayerGroups = new System.Collections.Generic.List<LayerGroup> { new LayerGroup { DisplayName = "Site 1", Layers = new System.Collections.Generic.List<ILayer> { new TileLayer { Guid = maps, DisplayName = "Site 1/EDS map", PluginGuid = new Guid("726782A4-563B-40ed-9C4C-0365B69FDFBC") } } } }
            };
            using (var writer = XmlWriter.Create(Path.Combine(dir, "maps", MapsProjectInfo.ProjectDataFileName)))
            {
                new DataContractSerializer(typeof(MapsProjectInfo)).WriteObject(writer, project);
            }

            return (qemscan, mineralogy, maps);
        }

        [Fact]
        public void FindsMapsMineralogyAndQemscanProjectsAndSkipsAnEmptyOne()
        {
            var (qemscan, mineralogy, maps) = LayOutProjects(_dir);

            var lines = ReportsMeasurement.Run("project-find", _dir);
            Assert.Contains(lines, l => l.Contains("QemScanDataSource, tileset " + qemscan));
            Assert.Contains(lines, l => l.StartsWith("nanomin (m1 tiles): MapsMineralogyDataSource, tileset " + mineralogy));
            Assert.Contains(lines, l => l.StartsWith("maps (EDS map): MapsDataSource, tileset " + maps) && l.Contains("recipe SulphideOre"));
            Assert.StartsWith("3 projects", lines.Last());
            // Classified only: each has a recipe but no modal mineralogy records.
            Assert.StartsWith("0 projects", ReportsMeasurement.Run("project-find", _dir, "--classified", "--reporting").Last());
        }
    }
}
