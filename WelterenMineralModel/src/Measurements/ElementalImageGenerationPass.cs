/*
 * Element image pass. ShouldRun decides from the output folder's contents whether element tiles
 * must be generated, deleting existing element folders when output is incomplete or a rerun is
 * forced. During classification it turns each pixel's quantified elements into concentrations and
 * sends them to both the image builder and the element histograms; ClassificationFinished unlocks
 * the element images once updates are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification;

namespace WelterenMineralModel.Measurements
{
    public class ElementalImageGenerationPass : IElementalImageGenerationPass
    {
        private readonly IResultImagesBuilder _imagesUpdater;
        private readonly string _outputFolder;
        private readonly ICompositionHistograms _elementHistograms;

        public ElementalImageGenerationPass(IResultImagesBuilder imagesUpdater, string outputFolder, ICompositionHistograms elementHistograms)
        {
            _outputFolder = outputFolder;
            _elementHistograms = elementHistograms;
            _imagesUpdater = imagesUpdater;
        }

        public IProgressState ProgressState => ProgressStates.ElementalGenerationProgressState;
        public bool ShouldRun(bool forceRun)
        {
            // No output folder means nothing has been generated yet.
            if (!Directory.Exists(_outputFolder))
            {
                return true;
            }

            // Only subfolders whose names start with "Element" count; any other folders are left
            // alone.
            var elementFolders = Directory.EnumerateDirectories(_outputFolder).Select(Path.GetFileName)
                .Where(filename => filename.StartsWith("Element")).ToList();

            if (!elementFolders.Any())
            {
                return true;
            }

            // check that every element folder holds a tile_0.tif somewhere below it
            var missingFirstTile = elementFolders.Where(f =>
                !Directory.EnumerateFiles(Path.Combine(_outputFolder, f), "tile_0.tif", SearchOption.AllDirectories)
                    .ToList().Any()).ToList();
            // If any element folder lacks tile_0.tif at any depth, all element folders are
            // deleted, not only the incomplete ones: with ElementFe complete and ElementCu missing
            // its tile, both go.
            if (missingFirstTile.Any())
            {
                // Try and delete every Element folder as its corrupted output
                DeleteCorruptedElementFolder(elementFolders);
                return true;
            }

            // A forced run with complete output also clears the folders before regenerating.
            if (forceRun)
            {
                DeleteCorruptedElementFolder(elementFolders);
                return true;
            }

            // missingFirstTile is empty here, so this returns false: output is complete and no run
            // was forced.
            return missingFirstTile.Any();
        }

        private void DeleteCorruptedElementFolder(IEnumerable<string> elementFolders)
        {
            var deleteTasks = new List<Task>();
            foreach (string elementF in elementFolders)
            {
                var folderToDelete = Path.Combine(_outputFolder, elementF);
                // Folders are deleted in parallel; WaitAll blocks until all finish and rethrows
                // any failure as an AggregateException.
                var deleteTask = Task.Run(() => Directory.Delete(folderToDelete, true));
                deleteTasks.Add(deleteTask);
            }
            Task.WaitAll(deleteTasks.ToArray());

        }

        public bool UsesElementQuantification => true;

        public void ClassifyPixel(IEnumerable<QuantifiedElement> elementalRecords,
            IImageRegion representedRegion)
        {
            // Materialised once so the image builder and the histograms receive the same
            // concentrations and the records are enumerated only once.
            var elementConcentrations = elementalRecords
                .Select(qe => new ElementConcentration(qe.Element, qe.Concentration)).ToList();
            _imagesUpdater.UpdateElementData(representedRegion,
                elementConcentrations);

            _elementHistograms.UpdateElements(elementConcentrations);
        }

        public void ClassificationFinished(IWelterenMineralAnalyser analyser)
        {
            _imagesUpdater.UnlockElementImagesAfterUpdatesComplete();
        }
    }
}
