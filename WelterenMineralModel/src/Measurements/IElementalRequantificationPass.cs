using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Measurements
{
    /// <summary>
    /// A second pass to element quantification with literature elements.
    /// All results must be persisted in the passed tile-set.
    /// </summary>
    public interface IElementalRequantificationPass
    {
        /// <summary>
        /// Initialized element analyser.
        /// </summary>
        IElementalAnalyser ElementAnalyser { get; set; }

        /// <summary>
        /// Used quantification parameters.
        /// </summary>
        ElementalQuantificationParameters UsedElementalQuantificationParameters { get; }

        /// <summary>
        /// Returns true if the pass pass should be run
        /// </summary>
        bool ShouldRequantificate(IXRayDbContext context, ElementalQuantificationParameters elementalQuantificationParamsFromTileset);

        /// <summary>
        /// Requantifies one pixel with the current analyser.
        /// </summary>
        /// <returns>Conratricts with at least one entry. Never returns null.</returns>
        IEnumerable<QuantifiedElement> RequantificateElements(IXRayReader xrayReader, IXRayId pixelXrayId, bool enableZafCorrections);
    }
}
