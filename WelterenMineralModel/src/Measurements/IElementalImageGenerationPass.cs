/*
 * Declares a pass that receives quantified element records and the image region they represent
 * during classification, is told whether to run through a force flag, and is handed the mineral
 * analyser when classification finishes.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    public interface IElementalImageGenerationPass
    {
        IProgressState ProgressState { get; }

        bool ShouldRun(bool forceRun);

        bool UsesElementQuantification { get; }

        void ClassifyPixel(IEnumerable<QuantifiedElement> elementalRecords, IImageRegion representedRegion);

        void ClassificationFinished(IWelterenMineralAnalyser analyser);
    }
}
