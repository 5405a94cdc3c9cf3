/*
 * Finds, deletes and opens the porosity pyramid of one processed folder. The path comes from
 * PyramidDataPaths, and each GetPyramid call builds a new GrayScalePyramid at that path with the
 * given image cache.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using System.Drawing;

namespace WelterenMineralModel.Classification.Pyramids
{
    public class PorosityPyramidFactory
    {
        private readonly IFileSystem _fileSystem;
        private readonly string _processedFolder;
        private readonly PyramidDataPaths _pyramidDataPaths;
        private readonly Size _imageSize;

        public PorosityPyramidFactory(IFileSystem fileSystem, string processedFolder, Size imageSize)
        {
            _fileSystem = fileSystem;
            _processedFolder = processedFolder;
            _pyramidDataPaths = new PyramidDataPaths(_processedFolder);
            _imageSize = imageSize;
        }

        public string PathToPyramid => _pyramidDataPaths.PathToPorosityPyramid();

        public void DeletePorosityPyramid()
        {
            // Deletion is skipped when the folder does not exist, so a second call does nothing.
            if (_fileSystem.DirectoryExists(PathToPyramid))
            {
                // The two numeric arguments are passed through to DeleteDirectoryRecursiveEx
                // unchanged.
                _fileSystem.DeleteDirectoryRecursiveEx(PathToPyramid, 10, 25);
            }
        }

        public GrayScalePyramid GetPyramid(PyramidImageCache pyramidImageCache)
        {
            return new GrayScalePyramid(PathToPyramid, _imageSize, pyramidImageCache);
        }
    }
}
