/*
 * Supplies the default element image pass; Create matches the factory delegate
 * RunElementPyramidGeneration takes, from image builder, output folder and histograms.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification;

namespace WelterenMineralModel.Measurements
{
    public static class ElementalImageGenerationPassFactory
    {
        public static IElementalImageGenerationPass Create(IResultImagesBuilder imagesUpdater, string outputFolder, ICompositionHistograms elementHistograms)
        {
            return new ElementalImageGenerationPass(imagesUpdater, outputFolder, elementHistograms);
        }
    }
}
