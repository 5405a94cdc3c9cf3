using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using WelterenMineralModel.Classification.Pyramids;

namespace WelterenMineralModel.Classification
{
    public class ProcessedResultsPyramidFileUtils : IProcessedResultsFileUtils
    {
        private readonly string _dataFolder;
        private readonly PyramidDataPaths _pyramidDataPaths;

        public ProcessedResultsPyramidFileUtils(string dataFolder, PyramidDataPaths pyramidDataPaths)
        {
            _dataFolder = dataFolder;
            _pyramidDataPaths = pyramidDataPaths;
        }

        /// <summary>
        /// The checks run in order, and the first match wins. An absent or empty folder counts as
        /// unprocessed, and a missing completion marker as partial. Missing texture layers come
        /// next, with spectral match getting its own result. A merged mineral pyramid is reported
        /// before Complete.
        /// </summary>
        public ProcessedResultsCreation RequiredFilesExist()
        {
            if (!Directory.Exists(_dataFolder) || !Directory.EnumerateFileSystemEntries(_dataFolder).Any())
            {
                return ProcessedResultsCreation.Unprocessed;
            }

            var requiredFiles = new[] { "ClassificationComplete.txt" };
            if (requiredFiles.Any(t => !File.Exists(Path.Combine(_dataFolder, t))))
            {
                // Some files are missing
                return ProcessedResultsCreation.Partial;
            }

            // Must run before the texture paths are probed so that folders with old names are
            // found.
            _pyramidDataPaths.UpdateLegacyFolderNames();
            foreach (var t in TextureLayer.RequiredLayers)
            {
                if (!Directory.Exists(_pyramidDataPaths.PathToTextureLayerPyramid(t)))
                {
                    // Only a missing spectral-match layer gives this result, and only if it is
                    // reached before any other missing layer in RequiredLayers order.
                    if (t == TextureLayer.SpectralMatch)
                    {
                        // Spectral match has been added recently, so it may not exist. In this one case,
                        // we skip creating a new data object, because we are only adding new information to an
                        // existing one, and it is safe to do so.
                        return ProcessedResultsCreation.PartialSpectralMatchOnly;
                    }

                    return ProcessedResultsCreation.Partial;
                }
            }

            if (Directory.Exists(_pyramidDataPaths.PathToMergedMineralPyramid))
            {
                // Even though we have a merged mineral pyramid, we don't load it until someone calls MergedImageMineral(),
                // because it is enormous in 64-bit land and we don't wish to pay for it unless we need it.
                return ProcessedResultsCreation.PartialMineralMapOnly;
            }

            return ProcessedResultsCreation.Complete;
        }

        /// <summary>
        /// The porosity and BSE paths are returned whether or not they exist, while element
        /// folders, Z 1 to 92, are listed only if present. The Where is lazy, so the directories
        /// are checked on each enumeration.
        /// </summary>
        public IEnumerable<string> UnchangingFolders()
        {
            return (new[] { _pyramidDataPaths.PathToPorosityPyramid(), _pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse) })
                .Concat(Enumerable.Range(1, 92).Select(x => _pyramidDataPaths.PathToElementPyramid(x)).Where(Directory.Exists));
        }
    }
}
