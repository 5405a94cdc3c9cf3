using System.IO;

namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// Where the host application puts a dataset's BSE image pyramid: the folder of the latest
    /// layout, or (older datasets) a relative path written in a file in the data folder.
    /// </summary>
    public static class MapsBsePyramidInfo
    {
        public const string BsePyramidFolder = "BsePyramid";

        public const string RelativePathFileName = "BsePyramid.path";

        /// <summary>
        /// The relative path stored in the data folder, or null when there is none.
        /// </summary>
        public static string ReadRelativePath(string dataFolder)
        {
            var file = Path.Combine(dataFolder, RelativePathFileName);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }
}
