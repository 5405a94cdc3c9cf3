/*
 * Describes a pyramid as read back from its definition files: overall size, tile size, step and
 * levels all come from the stored parameters, and tile paths are built under the pyramid's data
 * folder.
 */
using System.Drawing;
using System.IO;

using Rendario.Common.Pyramid;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public class PyramidInfo : IPyramidInfo
    {
        public string _path { get; private set; }

        public ImagePyramid.PyramidParameters PyramidParameters { get; private set; }

        public Size OverallSize => PyramidParameters.ImageSize;

        public Size TileSize => PyramidParameters.TileSize;

        public int Step => PyramidParameters.Step;

        public int Levels => PyramidParameters.Levels;

        public PyramidInfo(string path, ImagePyramid.PyramidParameters pyramidParameters)
        {
            _path = path;           
            PyramidParameters = pyramidParameters;
        }

        /// <summary>
        /// Uses the same data subfolder and file path template as the tile providers that Pyramid
        /// creates, so the paths built here match the tiles that were written.
        /// </summary>
        public string PathToTile(int level, int column, int row)
        {
            string folderPath = Path.Combine(_path, "data");

            return TileImageProvider.GenerateFilename(folderPath, PyramidParameters.FilePathTemplate, level, column, row);
        }
    }
}
