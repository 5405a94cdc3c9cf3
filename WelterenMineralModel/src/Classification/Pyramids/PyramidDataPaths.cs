/*
 * Builds the folder paths of pyramids kept under one processed folder, and finds or renames
 * texture pyramid folders on disk. Paths combine that folder with fixed names, sanitized mineral
 * names or TextureLayer folder names. The path methods only build strings and create nothing.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using static Rendario.Applications.WelterenMineral.Utils.FileHelpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenMineralModel.Classification.Pyramids
{
    public class PyramidDataPaths
    {
        private readonly string _processedFolder;

        public PyramidDataPaths(string processedFolder)
        {
            _processedFolder = processedFolder;
        }

        public string ContainingFolder => _processedFolder;

        public string PathToElementPyramid(int elementAtomicNumber) => Path.Combine(ContainingFolder, $"Element {elementAtomicNumber}");

        [Obsolete]
        public string PathToMergedMineralPyramid => Path.Combine(ContainingFolder, "Merged Minerals");

        public string PathToMergedCompositionalRangePyramid => Path.Combine(ContainingFolder, "Merged Results");

        public string PathToMineralPyramid(string name)
        {
            // The whole name, "Mineral " prefix included, is sanitized with "_" as the replacement
            // before its Name becomes the folder.
            var filenameFileInfo = PathEx.SanitizeStringForFileName($"Mineral {name}", "_");
            return Path.Combine(ContainingFolder, filenameFileInfo.Name);
        }

        public string PathToTextureLayerPyramid(TextureLayer textureLayer)
        {
            return Path.Combine(_processedFolder, textureLayer.FolderName);
        }

        public string PathToUnclassifiedLayerPyramid()
        {
            return Path.Combine(_processedFolder, "Unclassified");
        }

        public string PathToPorosityPyramid()
        {
            // Porosity is stored as a mineral pyramid named after the porosity compositional
            // range's unique string, so it follows PathToMineralPyramid's naming.
            return PathToMineralPyramid(SolidSolutionCompositionalRangeId.Porosity.AsUniqueString());
        }

        public IEnumerable<string> TexturePyramidsOnDisk()
        {
            // Returns the names of both files and folders at the top level only whose names start
            // with the prefix, with the prefix text removed.
            return Directory.EnumerateFileSystemEntries(_processedFolder, TextureLayer.FolderPrefix + "*", SearchOption.TopDirectoryOnly)
                            .Select(s => new DirectoryInfo(s).Name)
                            .Select(s => s.Replace(TextureLayer.FolderPrefix, String.Empty));
        }

        public void UpdateLegacyFolderNames()
        {
            // Each old folder is renamed only if it exists. Hardness has no static layer here, so
            // its layer is fetched or created by name.
            UpdateLegacyFolderName("Bse", TextureLayer.Bse);
            UpdateLegacyFolderName("CountRate", TextureLayer.CountRate);
            UpdateLegacyFolderName("SpectralMatch", TextureLayer.SpectralMatch);
            UpdateLegacyFolderName("Hardness", TextureLayer.GetOrCreate("Hardness"));
            UpdateLegacyFolderName("Density", TextureLayer.Density);
        }

        private void UpdateLegacyFolderName(string oldName, TextureLayer newName)
        {
            var oldFolder = Path.Combine(_processedFolder, oldName);
            if (Directory.Exists(oldFolder))
            {
                // Directory.Move throws an IOException if the new folder already exists, and that
                // stops the remaining renames.
                Directory.Move(oldFolder, Path.Combine(_processedFolder, newName.FolderName));
            }
        }
    }
}
